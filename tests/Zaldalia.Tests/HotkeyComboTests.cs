/*
 * Checks that HotkeyCombo.FromId resolves each preset id and returns the default for any other id.
 */
namespace Zaldalia.Tests;

public class HotkeyComboTests
{
    [Fact]
    public void FromId_FindsEveryPresetAndFallsBackToDefault()
    {
        foreach (var preset in HotkeyCombo.Presets)
            Assert.Same(preset, HotkeyCombo.FromId(preset.Id));

        Assert.Same(HotkeyCombo.Default, HotkeyCombo.FromId(""));
        Assert.Same(HotkeyCombo.Default, HotkeyCombo.FromId(null));
        // An id matching no preset also falls back to the default.
        Assert.Same(HotkeyCombo.Default, HotkeyCombo.FromId("ctrl-alt-removed"));
    }
}
