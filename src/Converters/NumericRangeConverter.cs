using Microsoft.UI.Xaml.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineTec.Models;

namespace MineTec.Converters
{
    /// <summary>
    /// Turns a numeric ConfigSetting into the list of strings a picker offers; anything else, or a
    /// setting missing Min, Max or Step, yields an empty list.
    /// </summary>
    public class NumericRangeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is ConfigSetting setting &&
                setting.Type == "numeric" &&
                setting.Min.HasValue &&
                setting.Max.HasValue &&
                setting.Step.HasValue)
            {
                var values = new List<string>();

                // Add special values first
                if (setting.Min.Value == -1 || setting.DefaultValue == "-1" || (setting.Description?.Contains("-1") ?? false))
                {
                    values.Add("-1");
                }
                if (setting.DefaultValue == "game")
                {
                    values.Add("game");
                }

                // Generate range values
                // Rounding absorbs float drift in the division: Min 0, Max 1, Step 0.1 gives 10
                // steps plus the endpoint, so 11 values. A Step of zero makes the division
                // non-finite, and the cast does not yield a usable count.
                var count = (int)Math.Round((setting.Max.Value - setting.Min.Value) / setting.Step.Value) + 1;

                for (int i = 0; i < count; i++)
                {
                    // Each value is computed from Min rather than accumulated, so rounding error
                    // does not build up across steps.
                    var val = setting.Min.Value + (i * setting.Step.Value);

                    if (setting.ValueType == "int")
                    {
                        values.Add(((int)Math.Round(val)).ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Round to avoid floating point errors like 0.60000002
                        var decimals = Math.Max(0, -(int)Math.Floor(Math.Log10(setting.Step.Value))) + 1;
                        var rounded = Math.Round(val, decimals);

                        // Invariant culture keeps "." as the separator, which the trim below
                        // relies on.
                        var str = rounded.ToString(CultureInfo.InvariantCulture);
                        // Trim trailing zeros for cleanliness
                        if (str.Contains(".")) str = str.TrimEnd('0').TrimEnd('.');
                        values.Add(str);
                    }
                }

                // A Min of -1, or a special -1 inside the range, is listed once.
                return values.Distinct().ToList();
            }

            return new List<string>();
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotImplementedException();
        }
    }
}
