/*
 * Picks a theme colour from a count: any value above zero gives the warning colour, zero gives the
 * primary colour, and converting back returns 0.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace CydaNex.Views.Converters
{
    public class IntToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must arrive as a boxed uint, since the unboxing cast fails for any other
            // boxed type.
            return ((uint)value > 0) ? (Color)(App.Instance.Resources["WarningColour"]) : (Color)(App.Instance.Resources["PrimaryColour"]);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 0;
        }
    }
}
