using System.Web;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Fenrania.App.Services;

/// <summary>
/// An in-app sign-in window: a WebView2 opened at the provider's start page that ends when the
/// browser is sent to the redirect address, without loading that address.
/// </summary>
public sealed class AuthWebViewFlow
{
    /// <summary>
    /// Code and State are the redirect's query values; Fragment is its "#…" part (Steam hands its
    /// tokens back there). Closing the window gives nulls; <paramref name="ct"/> cancels the task
    /// and closes the window. Call on the UI thread.
    /// </summary>
    public async Task<(string? Code, string? Fragment, string? State)> RunAsync(Uri startUrl, Func<Uri, bool> isRedirect, CancellationToken ct)
    {
        var done = new TaskCompletionSource<(string?, string?, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var web = new WebView2();
        var window = new Window { Title = "Sign in", Content = web };
        window.Closed += (_, _) => done.TrySetResult((null, null, null));
        using var reg = ct.Register(() => { done.TrySetCanceled(ct); window.DispatcherQueue.TryEnqueue(window.Close); });

        window.Activate();
        // Without the WebView2 runtime the flow fails; the window mustn't stay open behind it.
        try { await web.EnsureCoreWebView2Async(); }
        catch { window.Close(); throw; }
        web.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !isRedirect(uri)) return;
            // The redirect target (a loopback listener or a finish page) needn't load: its address holds the answer.
            e.Cancel = true;
            // Read as LoopbackListener's HttpListener reads the same redirect, so both waiters see one code.
            var query = HttpUtility.ParseQueryString(uri.Query);
            done.TrySetResult((query["code"], uri.Fragment, query["state"]));
            window.Close();
        };
        web.CoreWebView2.Navigate(startUrl.AbsoluteUri);
        return await done.Task;
    }
}
