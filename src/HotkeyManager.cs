using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Zaldalia;

/// <summary>
/// Registers one global hotkey on a hidden message-only window of its own and raises
/// HotkeyPressed on the UI thread that created it.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const int HotkeyId = 1;
    // HWND_MESSAGE: the window only receives messages and never shows.
    private static readonly IntPtr MessageOnlyParent = new(-3);

    private readonly HwndSource _source;
    private bool _registered;

    public event EventHandler? HotkeyPressed;

    public HotkeyManager()
    {
        _source = new HwndSource(new HwndSourceParameters("Zaldalia hotkey")
        {
            WindowStyle = 0,
            ParentWindow = MessageOnlyParent,
        });
        _source.AddHook(WndProc);
    }

    /// <summary>False when Windows refuses the combo, typically because another app holds it.</summary>
    public bool RegisterHotkey(uint modifiers, uint key)
    {
        // MOD_NOREPEAT keeps a held combo from firing again and again.
        _registered = RegisterHotKey(_source.Handle, HotkeyId, modifiers | ModNoRepeat, key);
        return _registered;
    }

    public void UnregisterHotkey()
    {
        if (!_registered) return;
        if (!UnregisterHotKey(_source.Handle, HotkeyId))
            Logger.Warn($"Could not unregister the hotkey (error {Marshal.GetLastWin32Error()})");
        _registered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            HotkeyPressed?.Invoke(this, EventArgs.Empty);
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterHotkey();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
