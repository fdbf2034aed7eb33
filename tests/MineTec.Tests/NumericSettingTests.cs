/*
 * Tests how ConfigSetting tidies numeric strings and how NumericRangeConverter turns a numeric
 * setting's range into picker entries. Normalising rounds to the step's precision, drops trailing
 * zeros and leaves text that isn't a number alone. A setting applies it when Value is assigned,
 * and only if Type is already numeric by then.
 */
using MineTec.Converters;
using MineTec.Models;
using Xunit;

namespace MineTec.Tests;

public class NumericSettingTests
{
    [Fact]
    public void Numbers_are_rounded_to_the_step_and_trimmed()
    {
        Assert.Equal("2.5", ConfigSetting.NormalizeNumericString("2.50", 0.1));
        // A step of 1 allows no decimals, so 3.04 becomes 3.
        Assert.Equal("3", ConfigSetting.NormalizeNumericString("3.04", 1));
        // One decimal more than the step has.
        Assert.Equal("0.123", ConfigSetting.NormalizeNumericString("0.1234", 0.05));
        // With no step the value keeps six decimals, so 0.1234567 becomes 0.123457.
        Assert.Equal("0.123457", ConfigSetting.NormalizeNumericString("0.1234567"));
        // Text that is not a number passes through unchanged.
        Assert.Equal("auto", ConfigSetting.NormalizeNumericString("auto", 0.1));
    }

    [Fact]
    public void Only_a_numeric_setting_normalises_its_value()
    {
        Assert.Equal("0.5", new ConfigSetting { Type = "numeric", Step = 0.1, Value = "0.50" }.Value);
        Assert.Equal("0.50", new ConfigSetting { Type = "options", Value = "0.50" }.Value);
        // Type set after Value comes too late for the rounding.
        Assert.Equal("0.50", new ConfigSetting { Value = "0.50", Type = "numeric" }.Value);
    }

    [Fact]
    public void The_picker_lists_the_range_by_step()
    {
        var converter = new NumericRangeConverter();
        List<string> Values(ConfigSetting setting) => (List<string>)converter.Convert(setting, typeof(object), null!, "");

        Assert.Equal(["0", "0.1", "0.2", "0.3", "0.4", "0.5", "0.6", "0.7", "0.8", "0.9", "1"],
            Values(new ConfigSetting { Type = "numeric", Min = 0, Max = 1, Step = 0.1 }));
        // For this int setting, the test expects the -1 named in the description and the
        // non-numeric default 'game' to come before the range entries 0, 2 and 4.
        Assert.Equal(["-1", "game", "0", "2", "4"],
            Values(new ConfigSetting { Type = "numeric", Min = 0, Max = 4, Step = 2, ValueType = "int", DefaultValue = "game", Description = "-1 turns it off" }));
        // When -1 already lies inside the range, it appears once and in its place.
        Assert.Equal(["-1", "0", "1"],
            Values(new ConfigSetting { Type = "numeric", Min = -1, Max = 1, Step = 1 }));
        // With no Step set, the picker gets no entries at all.
        Assert.Empty(Values(new ConfigSetting { Type = "numeric", Min = 0, Max = 1 }));
    }
}
