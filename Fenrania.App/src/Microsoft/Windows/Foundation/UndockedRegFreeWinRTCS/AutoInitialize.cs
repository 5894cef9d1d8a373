namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

using System;
using System.Runtime.CompilerServices;

internal class AutoInitialize
{
    /// <summary>
    /// Runs before any other code in the module, so the Windows App SDK runtime is loaded before
    /// the first WinRT type is used.
    /// </summary>
    [ModuleInitializer]
    internal static void AccessWindowsAppSDK()
    {
        // Point the Windows App SDK runtime at the application's base directory.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

        // The base-directory variable has to be set before this call, because the loader reads it.
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
