using System.Net;
using System.Text;

namespace Fenrania.App.Services;

/// <summary>Loopback HTTP listener that waits for the Zitadel OIDC redirect
/// (http://localhost:&lt;port&gt;/auth/callback?code=…&amp;state=…), returns the code, replies with
/// a small "you can close this window" page, then stops.</summary>
public sealed class LoopbackListener
{
    private readonly int _port;

    public LoopbackListener(int port) => _port = port;

    /// <summary>Waits for the callback. Returns the authorization code, or null on
    /// state mismatch / timeout-cancellation. Times out after <paramref name="ct"/>.</summary>
    public async Task<string?> WaitForCodeAsync(CancellationToken ct, string? expectedState = null)
    {
        var listener = new HttpListener();
        try
        {
            // HttpListener prefixes must end with "/"; requests to paths below /auth/callback/
            // also match.
            listener.Prefixes.Add($"http://localhost:{_port}/auth/callback/");
            listener.Start();
        }
        catch
        {
            try { listener.Close(); } catch { }
            // A port already in use or a refused prefix gives null, the same as a timeout.
            return null;
        }

        // The token is the only timeout. Stopping the listener makes GetContextAsync throw, and
        // the catch below returns null.
        using var reg = ct.Register(static state =>
        {
            if (state is HttpListener l) { try { l.Stop(); } catch { } }
        }, listener);

        try
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return null;   // stopped (cancelled) or socket error
            }

            var query = ctx.Request.QueryString;
            var code = query["code"];
            var state = query["state"];

            // The page is sent before the state check, so the browser gets a reply even when the
            // state is rejected.
            try
            {
                var body = Encoding.UTF8.GetBytes(
                    "<html><body style=\"font-family:sans-serif;background:#171D25;color:#DFE6EE;" +
                    "display:flex;align-items:center;justify-content:center;height:100vh;margin:0\">" +
                    "<p>Signed in — you can close this window and return to Fenrania.</p></body></html>");
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                ctx.Response.Close();
            }
            catch { /* best effort */ }

            // Without expectedState any state is accepted. With it, a missing state fails the
            // check.
            if (expectedState != null && !string.Equals(state, expectedState, StringComparison.Ordinal))
                return null;

            return code;
        }
        catch
        {
            return null;
        }
        finally
        {
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
        }
    }
}
