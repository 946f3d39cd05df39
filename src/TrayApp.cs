/*
 * Shows a notification-area icon for the TorbeBex service through direct shell32 calls, with a
 * hidden WPF window receiving the callbacks. OnStartup builds the context menu and adds the icon.
 * On the first launch for the current user, it also opens the Wake on LAN health window. Shell
 * mouse callbacks reach WndProc, which opens that window on a double-click or the menu on a
 * right-click. The tooltip shows the service status, read when the icon is added and each time the
 * menu opens. OnExit removes the icon and frees its handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;

namespace TorbeBex;

public sealed class TrayApp : Application
{
    private const string ServiceName = "TorbeBex";
    private const string RegistryKey = @"SOFTWARE\TorbeBex";
    private const string SetupPromptShownValue = "WolSetupPromptShown";

    /// <summary>
    /// Private callback message id that the shell posts to the host window for mouse events on the
    /// icon; WndProc ignores every other message.
    /// </summary>
    private const int WM_TRAYICON = 0x8001;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_LBUTTONDBLCLK = 0x0203;

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpdata);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern uint ExtractIconEx(string szFileName, int nIconIndex, nint[]? phiconLarge, nint[] phiconSmall, uint nIcons);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Mirrors the shell's notify-icon structure field by field in sequential layout, with cbSize
    /// filled from Marshal.SizeOf. The fixed string sizes bound the text; for example, szTip holds
    /// at most 127 characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private const uint NIM_ADD    = 0x00000000;
    private const uint NIM_MODIFY = 0x00000001;
    private const uint NIM_DELETE = 0x00000002;
    private const uint NIF_MESSAGE = 0x00000001;
    private const uint NIF_ICON    = 0x00000002;
    private const uint NIF_TIP     = 0x00000004;

    private Window? _host;
    private nint _hwnd;
    private NOTIFYICONDATA _nid;
    private nint _hIcon;
    private ContextMenu? _menu;
    private WakeOnLanHealthWindow? _healthWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Without this, WPF would end the app when the health window, its only visible window,
        // closed; only Quit ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
        _menu = BuildMenu();
        InitTrayIcon();
        if (!HasShownSetupPrompt())
        {
            // The flag is written before the window opens, so the prompt appears once per user
            // even if the window is closed right away.
            MarkSetupPromptShown();
            OpenHealthWindow();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Shell_NotifyIcon(NIM_DELETE, ref _nid);
        if (_hIcon != nint.Zero) DestroyIcon(_hIcon);
        base.OnExit(e);
    }

    private void InitTrayIcon()
    {
        // Zero-size, borderless and kept off the taskbar; it exists only to own an HWND that
        // receives the tray callbacks.
        _host = new Window
        {
            Width = 0,
            Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
        };

        var interop = new WindowInteropHelper(_host);
        _hwnd = interop.EnsureHandle();

        HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);

        var exePath = Process.GetCurrentProcess().MainModule!.FileName!;
        var small = new nint[1];
        // Takes the first small icon embedded in the running executable; OnExit destroys this
        // handle.
        ExtractIconEx(exePath, 0, null, small, 1);
        _hIcon = small[0];

        _nid = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            hIcon = _hIcon,
            szTip = "TorbeBex",
            szInfo = "",
            szInfoTitle = "",
        };

        Shell_NotifyIcon(NIM_ADD, ref _nid);
        RefreshTooltip();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_TRAYICON) return nint.Zero;
        // The low 16 bits of lParam carry the mouse message. For example, 0x00000205 & 0xFFFF
        // gives 0x0205, which selects the context menu.
        var mouseMessage = lParam.ToInt32() & 0xFFFF;
        if (mouseMessage is WM_LBUTTONDBLCLK)
        {
            OpenHealthWindow();
            handled = true;
        }
        else if (mouseMessage is WM_RBUTTONUP)
        {
            ShowContextMenu();
            handled = true;
        }
        return nint.Zero;
    }

    private void ShowContextMenu()
    {
        RefreshTooltip();
        SetForegroundWindow(_hwnd);
        _menu!.Placement = PlacementMode.MousePoint;
        _menu.IsOpen = true;
    }

    private void RefreshTooltip()
    {
        string status;
        // Any failure to open or query the service, including when it isn't installed, is shown as
        // "service not found".
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            status = sc.Status.ToString();
        }
        catch
        {
            status = "service not found";
        }
        _nid.szTip = $"TorbeBex — {status}";
        // Sending only the tip flag means the modify changes just the text. The full flag set is
        // restored afterwards for later calls that reuse the same structure.
        _nid.uFlags = NIF_TIP;
        Shell_NotifyIcon(NIM_MODIFY, ref _nid);
        _nid.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        AddItem(menu, "Open Log Folder", (_, _) => OpenLogFolder());
        AddItem(menu, "Wake on LAN Health", (_, _) => OpenHealthWindow());
        menu.Items.Add(new Separator());
        AddItem(menu, "Quit", (_, _) => Quit());
        return menu;
    }

    private static void AddItem(ContextMenu menu, string header, RoutedEventHandler onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        menu.Items.Add(item);
    }

    private void OpenHealthWindow()
    {
        // At most one health window exists, and a repeat request only activates it. The Closed
        // handler clears the field, so the next request creates a new window.
        if (_healthWindow is not null)
        {
            _healthWindow.Activate();
            return;
        }
        _healthWindow = new WakeOnLanHealthWindow();
        _healthWindow.Closed += (_, _) => _healthWindow = null;
        _healthWindow.Show();
    }

    private static void OpenLogFolder()
    {
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TorbeBex", "Logs");
        Directory.CreateDirectory(logDir);
        Process.Start("explorer.exe", logDir);
    }

    private void Quit()
    {
        _healthWindow?.Close();
        Shutdown();
    }

    private static bool HasShownSetupPrompt()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // Returns true only for a DWORD value equal to 1. A missing key or value, another
            // value type, or any registry error counts as not shown.
            return key?.GetValue(SetupPromptShownValue) is int v && v == 1;
        }
        catch { return false; }
    }

    private static void MarkSetupPromptShown()
    {
        try
        {
            // Creates the key under the current user's hive if it is absent. Errors are swallowed,
            // in which case the prompt shows again on the next launch.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(SetupPromptShownValue, 1, RegistryValueKind.DWord);
        }
        catch { }
    }
}
