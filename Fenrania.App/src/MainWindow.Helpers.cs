/*
 * Gives the main window its helper dialogs and page setup. Users adjust a header image and pick a
 * custom icon, and they confirm before a schedule is deleted or a running server is backed up; the
 * work itself goes to Vm, and StatusText shows the result. A suspension notice is also shown here.
 * The three WebView2 pages are set up lazily, once each, guarded by a flag, and each sends
 * new-window requests through OpenInBrowser, which opens only http or https links. The Mods and
 * Store views also pass web messages to their own handlers.
 */
using System.IO;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Fenrania.Core.Mods;
using Fenrania.Core.Scheduling;
namespace Fenrania.App;

public sealed partial class MainWindow : Window, IModStager
{
    /// <summary>
    /// Lets the user drag and zoom the image inside a frame shaped like the header; Apply returns
    /// that view as the header image, Cancel returns null.
    /// </summary>
    private async Task<byte[]?> AdjustHeaderAsync(BitmapImage source)
    {
        double hw = HeroBanner.ActualWidth, hh = HeroBanner.ActualHeight;
        // Before layout the banner can measure near zero, so a default 1000 by 188 shape is used
        // instead.
        if (hw < 100 || hh < 50) { hw = 1000; hh = 188; }
        // The frame is capped at 760 wide and keeps the banner's aspect: a 1000 by 188 banner
        // gives 760 by about 142.9.
        double frameW = Math.Min(hw, 760), frameH = frameW * hh / hw;

        var transform = new CompositeTransform();
        // Uniform stretch fits the whole image inside the frame at scale 1, and the centre origin
        // makes zoom grow from the frame's middle.
        var img = new Image { Source = source, Stretch = Stretch.Uniform, Width = frameW, Height = frameH, RenderTransform = transform, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        // The clip hides whatever the moved or scaled image pushes past the frame, so the visible
        // area matches the crop.
        var frame = new Border { Width = frameW, Height = frameH, CornerRadius = new CornerRadius(6), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black), Child = img, Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, frameW, frameH) } };
        // Holds the pointer position from the previous event while dragging; null means no drag is
        // in progress.
        Windows.Foundation.Point? last = null;
        // Capturing the pointer keeps move events arriving even when the pointer leaves the frame
        // mid-drag.
        frame.PointerPressed += (s, e) => { last = e.GetCurrentPoint(frame).Position; frame.CapturePointer(e.Pointer); };
        // Storing the new point after each move means each event adds only the distance since the
        // previous one: 100 to 130 shifts by 30.
        frame.PointerMoved += (s, e) => { if (last is { } p) { var cp = e.GetCurrentPoint(frame).Position; transform.TranslateX += cp.X - p.X; transform.TranslateY += cp.Y - p.Y; last = cp; } };
        frame.PointerReleased += (s, e) => { last = null; };
        frame.PointerCaptureLost += (s, e) => { last = null; };
        // A value of 1 is the uniform fit, and higher values enlarge up to six times.
        var slider = new Slider { Minimum = 1, Maximum = 6, StepFrequency = 0.01, Value = 1, Header = "Zoom (fit → fill)" };
        // Setting both axes to the same value keeps the image's proportions while zooming.
        slider.ValueChanged += (s, e) => { transform.ScaleX = transform.ScaleY = slider.Value; };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Drag to reposition, slide to zoom. The frame is exactly what the header will show.", FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(frame);
        panel.Children.Add(slider);

        // The view is rendered in the Apply handler because once ShowAsync returns the dialog is
        // gone and the frame is no longer laid out to render from.
        byte[]? baked = null; // baked in the click handler while the frame is still laid out
        var dlg = new ContentDialog { Title = "Adjust header image", Content = panel, PrimaryButtonText = "Apply", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        // The dialog's width limit is raised so a frame up to 760 wide fits with its margins.
        dlg.Resources["ContentDialogMaxWidth"] = 1000.0;
        dlg.PrimaryButtonClick += async (s, e) =>
        {
            // Rendering is asynchronous; the deferral keeps the dialog (and the frame) up until it is done.
            var deferral = e.GetDeferral();
            try { baked = await RenderHeaderFrameAsync(source, frameW, frameH, transform); } finally { deferral.Complete(); }
        };
        // Cancel or any close other than Apply returns null, even if an image was already
        // rendered.
        return await dlg.ShowAsync() == ContentDialogResult.Primary ? baked : null;
    }

    private async Task SetCustomIconAsync(string id)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".ico", ".bmp", ".webp" }) picker.FileTypeFilter.Add(ext);
        // A desktop WinUI picker needs its owner window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // Dismissing the picker returns null, and nothing is changed.
        if (file is null) return;
        await Vm.SetCustomIconAsync(id, file.Path);
        StatusText.Text = Vm.Status;
    }

    private async Task ConfirmDeleteScheduleAsync(ScheduledTask task)
    {
        // Cancel is the default button, so pressing Enter does not delete.
        var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SleekDialog"], Title = "Delete schedule?", Content = new TextBlock { Text = $"\"{task.Name}\" will stop running.", TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize }, PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // The list is refreshed even when deletion fails, and the error message is left in the
        // status bar.
        try { Vm.DeleteSchedule(task.Id); } catch (Exception ex) { StatusText.Text = ex.Message; }
        PopulateSchedules();
    }

    /// <summary>Opens a web link in the user's browser; anything other than http(s) is ignored.</summary>
    private static void OpenInBrowser(string uri)
    {
        // Relative strings and schemes other than http or https, such as file or mailto, return
        // without doing anything.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
        // Shell execute hands the URL to the default browser; any launch failure is swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Builds the Home page WebView2 on demand.</summary>
    private async Task EnsureHomeWebAsync()
    {
        // The flag is set only after setup finishes, so later calls return at once.
        if (_homeWebInit) return;
        await HomeWeb.EnsureCoreWebView2Async();
        HomeWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // Links open in the user's browser, never a webview popup.
        HomeWeb.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };
        _homeWebInit = true;
    }

    /// <summary>Builds the Mods page WebView2 on demand.</summary>
    private async Task EnsureModsWebAsync()
    {
        if (_modsWebInit) return;
        await ModsWeb.EnsureCoreWebView2Async();
        ModsWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        ModsWeb.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };
        // Messages posted by the Mods page script arrive at OnManagerMessage.
        ModsWeb.CoreWebView2.WebMessageReceived += OnManagerMessage;
        _modsWebInit = true;
    }

    /// <summary>Builds the Store page WebView2 on demand.</summary>
    private async Task EnsureStoreWebAsync()
    {
        if (_storeWebInit) return;
        await StoreWeb.EnsureCoreWebView2Async();
        StoreWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        StoreWeb.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };
        // Messages posted by the Store page script arrive at OnStoreMessage.
        StoreWeb.CoreWebView2.WebMessageReceived += OnStoreMessage;
        _storeWebInit = true;
    }

    /// <summary>Brings the window forward and tells the user the account has been suspended.</summary>
    private async void ShowSuspendedNotice()
    {
        // The status is set first, so it stays even if the dialog below fails to show.
        StatusText.Text = "Account suspended.";
        try
        {
            // The window is shown and activated so the dialog is visible even if the window was
            // hidden.
            AppWindow.Show(); Activate();
            var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SleekDialog"], Title = "Account suspended", Content = new TextBlock { Text = "This account has been suspended. Contact support if you believe this is a mistake.", TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize }, CloseButtonText = "OK" };
            await dlg.ShowAsync();
        }
        catch { }
    }

    private async void OnBackup(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var s = Vm.SelectedServer;
        if (s is null) return;
        // Without a data profile there is nothing to back up, so only a status message is given.
        if (!Vm.HasDataProfile(s.Id)) { StatusText.Text = $"No backup profile for {s.Name}."; return; }
        // Only a running server asks for confirmation, because the backup stops it; a stopped
        // server is backed up straight away.
        if (s.IsRunning)
        {
            var confirm = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SleekDialog"], Title = $"Back up {s.Name}?", Content = new TextBlock { Text = "Backing up briefly stops the server for a clean copy of its world & config. A managed (Supervisor-on) server restarts automatically right after.", TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize }, PrimaryButtonText = "Stop & back up", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        }
        // The callback passed to Backup runs each action on the UI thread through the
        // DispatcherQueue, and the status shown is Vm.Status right after the call.
        Vm.Backup(s.Id, a => DispatcherQueue.TryEnqueue(() => a())); StatusText.Text = Vm.Status;
    }
}
