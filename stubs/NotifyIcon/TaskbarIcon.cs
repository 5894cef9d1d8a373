// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon: that package is not served by the NuGet feed here,
// so the app compiles this file instead (on Windows too). It puts one icon in the notification area
// through Shell_NotifyIcon and opens the element's ContextFlyout when the icon is clicked. It holds
// only what MainWindow.xaml sets: IconSource, ToolTipText and the inherited ContextFlyout.
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace H.NotifyIcon;

/// <summary>A notification-area icon that lives in the window's markup; it draws nothing in the window.</summary>
public sealed partial class TaskbarIcon : FrameworkElement
{
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const uint NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4;
    private const int WmLButtonUp = 0x0202, WmRButtonUp = 0x0205;

    // Kept in a field so the collector can't free the window procedure while Windows still calls it.
    private WndProc? _proc;
    private nint _hwnd;

    public ImageSource? IconSource { get; set; }
    public string ToolTipText { get; set; } = "";

    public TaskbarIcon()
    {
        Loaded += (_, _) => Add();
        Unloaded += (_, _) => Remove();
    }

    private void Add()
    {
        if (_hwnd != 0) return;
        // One window procedure for the element's life: the registered class keeps pointing at it.
        _proc ??= OnMessage;
        var module = GetModuleHandleW(null);
        var cls = new WndClass { lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc), hInstance = module, lpszClassName = "FenraniaTrayIcon" + Environment.ProcessId };
        RegisterClassW(ref cls); // fails harmlessly when the class is already registered
        _hwnd = CreateWindowExW(0, cls.lpszClassName, "", 0, 0, 0, 0, 0, -3 /* HWND_MESSAGE */, 0, module, 0);
        var data = Data(NifMessage | NifTip);
        // ms-appx:/// names a file under the app folder in an unpackaged app.
        if (IconSource is BitmapImage { UriSource: { } uri })
        {
            var path = Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.TrimStart('/'));
            data.hIcon = LoadImageW(0, path, 1 /* IMAGE_ICON */, 0, 0, 0x10 | 0x40 /* LR_LOADFROMFILE | LR_DEFAULTSIZE */);
            if (data.hIcon != 0) data.uFlags |= NifIcon;
        }
        Shell_NotifyIconW(NimAdd, ref data);
    }

    private void Remove()
    {
        if (_hwnd == 0) return;
        var data = Data(0);
        Shell_NotifyIconW(NimDelete, ref data);
        DestroyWindow(_hwnd);
        _hwnd = 0;
    }

    private NotifyIconData Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NotifyIconData>(), hWnd = _hwnd, uFlags = flags,
        uCallbackMessage = CallbackMessage, szTip = ToolTipText,
    };

    private nint OnMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == CallbackMessage && (int)lParam is WmLButtonUp or WmRButtonUp)
            DispatcherQueue.TryEnqueue(ShowMenu);
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>The menu is a XAML flyout, so the window is brought back first (it may be hidden to the tray).</summary>
    private void ShowMenu()
    {
        if (XamlRoot?.ContentIslandEnvironment is { } env) AppWindow.GetFromWindowId(env.AppWindowId)?.Show();
        ContextFlyout?.ShowAt(this);
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public uint style; public nint lpfnWndProc; public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize; public nint hWnd; public uint uID, uFlags, uCallbackMessage; public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags; public Guid guidItem; public nint hBalloonIcon;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassW(ref WndClass cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowExW(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint LoadImageW(nint inst, string name, uint type, int cx, int cy, uint load);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
}
