using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace MineTec.Converters
{
    /// <summary>
    /// Shows an element for true and collapses it for anything else. Needed by {Binding}; x:Bind
    /// turns a bool into a Visibility itself.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return value is true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return value is Visibility.Visible;
        }
    }
}
