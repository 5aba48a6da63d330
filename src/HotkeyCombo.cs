namespace Zaldalia;

/// <summary>
/// A preset global hotkey. Modifiers and Key are in the form Win32's RegisterHotKey takes, so
/// this class needs no WPF.
/// </summary>
public sealed class HotkeyCombo
{
    // RegisterHotKey's MOD_ flags.
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;

    // Virtual-key codes.
    private const uint VkSpace = 0x20;
    private const uint VkZ = 0x5A;

    /// <summary>The combos offered in the tray menu; the first is the default.</summary>
    public static readonly IReadOnlyList<HotkeyCombo> Presets = new[]
    {
        new HotkeyCombo("ctrl-alt-z", "Ctrl+Alt+Z", ModControl | ModAlt, VkZ),
        new HotkeyCombo("ctrl-shift-z", "Ctrl+Shift+Z", ModControl | ModShift, VkZ),
        new HotkeyCombo("ctrl-shift-space", "Ctrl+Shift+Space", ModControl | ModShift, VkSpace),
    };

    public static HotkeyCombo Default => Presets[0];

    /// <summary>Kept in the settings and sent to the page, so it must never change.</summary>
    public string Id { get; }

    public string DisplayName { get; }

    public uint Modifiers { get; }

    public uint Key { get; }

    private HotkeyCombo(string id, string displayName, uint modifiers, uint key)
    {
        Id = id;
        DisplayName = displayName;
        Modifiers = modifiers;
        Key = key;
    }

    /// <summary>An empty or stale setting falls back to the default combo.</summary>
    public static HotkeyCombo FromId(string? id) => Presets.FirstOrDefault(p => p.Id == id) ?? Default;
}
