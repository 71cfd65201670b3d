/*
 * A DatePicker subclass that adds a bindable FontSize, which defaults to 14 and binds two-way by
 * default.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public class ExtendedDatePicker : DatePicker
    {
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize),
                typeof(double),
                typeof(ExtendedDatePicker),
                defaultValue: 14d,
                defaultBindingMode: BindingMode.TwoWay);

        public double FontSize
        {
            // The getter and setter go through FontSizeProperty, so bindings and styles share the
            // value.
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }
    }
}
