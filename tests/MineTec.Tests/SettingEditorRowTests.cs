/*
 * Checks that SettingSwitchConverter reads On, 1 (even with a leading space) and TRUE as on, reads
 * Off, 0 and null as off, and writes back On or Off.
 */
using MineTec.Controls;
using Xunit;

namespace MineTec.Tests;

public class SettingEditorRowTests
{
    [Fact]
    public void A_boolean_switch_reads_the_mods_spellings_and_writes_On_or_Off()
    {
        var converter = new SettingSwitchConverter();
        bool IsOn(string? value) => (bool)converter.Convert(value!, typeof(bool), null!, "");

        Assert.True(IsOn("On") && IsOn(" 1") && IsOn("TRUE"));
        Assert.False(IsOn("Off") || IsOn("0") || IsOn(null));
        Assert.Equal("On", converter.ConvertBack(true, typeof(string), null!, ""));
        Assert.Equal("Off", converter.ConvertBack(false, typeof(string), null!, ""));
    }
}
