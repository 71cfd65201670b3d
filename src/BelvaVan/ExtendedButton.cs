/*
 * Extends Button with three bindable string properties, for horizontal and vertical text alignment
 * and a caps flag, each backed by a BindableProperty so it can be set from XAML, styles or
 * bindings.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public class ExtendedButton : Button
    {
             /// <summary>
             /// Values are plain strings, not enums or booleans, defaulting to "Center", "Center"
             /// and "True"; any string is accepted since no validation is registered.
             /// </summary>
             public static BindableProperty HorizontalTextAlignmentProperty =
             BindableProperty.Create("HorizontalTextAlignment", typeof(string), typeof(ExtendedButton), "Center", BindingMode.OneWay);

            public static BindableProperty VerticalTextAlignmentProperty =
            BindableProperty.Create("VerticalTextAlignment", typeof(string), typeof(ExtendedButton), "Center", BindingMode.OneWay);

            public static BindableProperty ForceCapsProperty =
            BindableProperty.Create("ForceCaps", typeof(string), typeof(ExtendedButton), "True", BindingMode.OneWay);

            public string HorizontalTextAlignment
            {
                get { return (string)GetValue(HorizontalTextAlignmentProperty); }
                set
                {
                    SetValue(HorizontalTextAlignmentProperty, value);
                }
            }

            public string VerticalTextAlignment
            {
                get { return (string)GetValue(VerticalTextAlignmentProperty); }
                set
                {
                    SetValue(VerticalTextAlignmentProperty, value);
                }
            }

            /// <summary>
            /// Flows one way from a binding source, like the two alignment properties.
            /// </summary>
            public string ForceCaps
            {
                get { return (string)GetValue(ForceCapsProperty); }
                set
                {
                    SetValue(ForceCapsProperty, value);
                }
            }
    }
    }
