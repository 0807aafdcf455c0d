using System.Runtime.InteropServices;
using System.Windows.Input;

namespace QuickShot;

/// <summary>
/// The values of WPF's ModifierKeys, so Keyboard.Modifiers converts by a cast.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}

/// <summary>
/// A system-wide low-level keyboard hook rather than RegisterHotKey, so the default hotkey, Print
/// Screen alone, is seen whichever program has the focus and does not also reach that program.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;

    // Held in a field so the delegate that Windows calls is not collected.
    private readonly LowLevelKeyboardProc _hookProc;
    private IntPtr _hookHandle;
    private HotkeySpec? _hotkey;

    public HotkeyManager()
    {
        _hookProc = HookCallback;
    }

    public event EventHandler? HotkeyPressed;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Called again after every settings change; it only swaps the hotkey once the hook is in. The
    /// first call must come from the UI thread, whose dispatcher pumps the messages the hook needs.
    /// </summary>
    public bool Register(HotkeySpec hotkey)
    {
        _hotkey = hotkey;
        if (_hookHandle == IntPtr.Zero)
        {
            _hookHandle = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
        }

        return _hookHandle != IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_hookHandle != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hookHandle);
            _hookHandle = IntPtr.Zero;
        }
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        var hotkey = _hotkey;
        if (nCode >= 0
            && hotkey is not null
            && (int)wParam is WmKeyDown or WmSysKeyDown
            && Marshal.ReadInt32(lParam) == KeyInterop.VirtualKeyFromKey(hotkey.Key)
            && HeldModifiers() == hotkey.Modifiers)
        {
            // Windows drops a low-level hook whose callback is slow, and the handler takes a
            // screenshot, so it runs after the callback has returned.
            Task.Run(() => HotkeyPressed?.Invoke(this, EventArgs.Empty));
            return 1;
        }

        return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    private static HotkeyModifiers HeldModifiers()
    {
        var modifiers = HotkeyModifiers.None;
        if (IsDown(VkControl)) modifiers |= HotkeyModifiers.Control;
        if (IsDown(VkMenu)) modifiers |= HotkeyModifiers.Alt;
        if (IsDown(VkShift)) modifiers |= HotkeyModifiers.Shift;
        if (IsDown(VkLWin) || IsDown(VkRWin)) modifiers |= HotkeyModifiers.Windows;
        return modifiers;
    }

    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
