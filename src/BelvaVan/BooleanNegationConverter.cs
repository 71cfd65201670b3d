/*
 * Binds a boolean to its opposite in both directions; value must be a bool, or the cast throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace BelvaVan
{
    /// <summary>
    /// BooleanNegationConverter
    /// </summary>
    public class BooleanNegationConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public Object ConvertBack(Object value, Type targetType,
            Object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
