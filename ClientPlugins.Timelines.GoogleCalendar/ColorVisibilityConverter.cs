using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Shows the "Group Color is required!" line while no group colour is chosen, and hides it once one is.
    /// </summary>
    public class ColorVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty(value?.ToString()) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
