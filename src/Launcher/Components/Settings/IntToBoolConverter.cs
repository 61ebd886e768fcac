/*
 * Converts between an int flag and a bool for WPF bindings: only the int 1 becomes true, and
 * converting back turns true into 1 and anything else into 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Launcher.Components.Settings
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is int number && number == 1;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool isChecked && isChecked ? 1 : 0;
    }
}
