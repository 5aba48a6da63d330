using System.Runtime.InteropServices;
using System.Windows;

namespace Zaldalia;

/// <summary>
/// Copies the foreground app's selection through the clipboard: there is no API that reads
/// another app's selection, but every app answers Ctrl+C. The user's clipboard text is put back.
/// </summary>
public static class TextCapture
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    // The mouse member is the union's largest; without it the structure is too small for
    // SendInput on 64-bit Windows.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const ushort VkControl = 0x11;
    private const ushort VkC = 0x43;
    // Shift, Ctrl, Alt and both Windows keys: any of them still held would turn Ctrl+C into
    // another shortcut.
    private static readonly int[] ModifierKeys = { 0x10, 0x11, 0x12, 0x5B, 0x5C };

    private static readonly TimeSpan ModifierReleaseTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Runs on the UI thread, since WPF's Clipboard needs STA. Null when nothing was copied or
    /// the capture failed.
    /// </summary>
    public static async Task<string?> CaptureSelectedTextAsync()
    {
        string? saved = null;
        var cleared = false;
        try
        {
            await WaitUntilAsync(() => !ModifierKeys.Any(k => (GetAsyncKeyState(k) & 0x8000) != 0), ModifierReleaseTimeout);

            saved = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            Clipboard.Clear();
            cleared = true;

            SendCtrlC();
            await WaitUntilAsync(Clipboard.ContainsText, CopyTimeout);
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not capture the selected text", ex);
            return null;
        }
        finally
        {
            if (cleared) RestoreClipboard(saved);
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(PollInterval);
    }

    private static void SendCtrlC()
    {
        var inputs = new[]
        {
            Key(VkControl, 0), Key(VkC, 0), Key(VkC, KeyEventKeyUp), Key(VkControl, KeyEventKeyUp),
        };
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            Logger.Warn($"SendInput did not send Ctrl+C (error {Marshal.GetLastWin32Error()})");
    }

    private static Input Key(ushort virtualKey, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, Flags = flags } },
    };

    private static void RestoreClipboard(string? saved)
    {
        try
        {
            if (saved != null) Clipboard.SetText(saved);
            else Clipboard.Clear();
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not restore the clipboard: " + ex.Message);
        }
    }
}
