using System.Runtime.InteropServices;

namespace Fenrania.App.Services;

/// <summary>
/// Tiny P/Invoke wrapper over <c>user32!MessageBoxW</c>.
///
/// Used by <c>Program.Main</c>'s fatal-error catch handler to surface startup
/// failures. We don't go through <c>WindowMessageBox.Show</c> (it needs an
/// XamlRoot) nor <c>System.Windows.Forms</c> (not referenced by the App csproj).
/// User32 is always present on Windows, takes a handful of bytes, and is the
/// only safe fallback when the WinUI runtime itself is the thing that broke.
/// </summary>
internal static class NativeMessageBox
{
    /// <summary>
    /// Win32 MessageBox style flags, combined with bitwise OR in ShowFatal.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_TOPMOST = 0x00040000;

    /// <summary>
    /// CharSet.Unicode marshals the strings as UTF-16 to match the wide-char entry point.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// A zero owner handle means the dialog has no parent window, so it can show before any window
    /// exists.
    /// </summary>
    public static void ShowFatal(string message, string caption = "Fenrania")
    {
        // Ignore the return — we're shutting down anyway.
        MessageBoxW(nint.Zero, message, caption, MB_OK | MB_ICONERROR | MB_TOPMOST);
    }
}
