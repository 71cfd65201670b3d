/*
 * Holds three binding value converters: two turn a boxed double into an absolute GridLength, and
 * one maps hex strings to colors and back.
 */
using System;
using Xamarin.Forms;
using System.Globalization;

namespace BelvaVan
{
    public class GridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Unboxing needs an exact double, so 2.0 gives a length of 2 units; a boxed int
                // such as 2, or null, fails here and is rethrown as an Exception naming the value.
                return new GridLength((double)value);
            }
            catch
            {
                throw new Exception("Invalid conversion of " + System.Convert.ToString(value) + " to a GridLength.");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns only the numeric part, so a 3* star length comes back as 3 with its unit
            // type dropped.
            return ((GridLength)value).Value;
        }

    }

    public class DoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return new GridLength((double)value);
            }
            catch
            {
                throw new Exception("Invalid conversion of " + System.Convert.ToString(value) + " to a double.");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: binding back throws.
            throw new NotSupportedException();
        }
    }

    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Color.FromHex((string)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((Color)value).ToHex();
        }
    }
  }
