/*
 * Starts the app: it first lets Velopack run its startup handling, then checks the XAML process
 * requirements, sets up COM wrappers and starts the WinUI application.
 */
namespace Fenrania.App;

public static class Program
{
    [global::System.Runtime.InteropServices.DllImport("Microsoft.ui.xaml.dll")]
    [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    private static extern void XamlCheckProcessRequirements();

    [global::System.STAThread]
    private static void Main(string[] args)
    {
        // Any Velopack failure is logged and swallowed, so the UI still starts.
        try { global::Velopack.VelopackApp.Build().Run(); }
        catch (global::System.Exception ex) { Fenrania.App.Services.CrashLog.Write("VelopackApp.Run", ex); }

        XamlCheckProcessRequirements();
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start(static p =>
        {
            // Sets a synchronization context on the UI thread so that awaited continuations resume
            // on its dispatcher queue.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(
                new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
