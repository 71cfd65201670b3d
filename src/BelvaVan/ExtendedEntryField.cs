/*
 * Extends Entry with a bindable string VerticalTextAlignment property that defaults to empty and
 * binds two way by default, so changes made through the property flow back to a bound source.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public class ExtendedEntryField : Entry
    {
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(
            propertyName: "VerticalTextAlignment",
            returnType: typeof(string),
            defaultValue: "",
            defaultBindingMode: BindingMode.TwoWay,
            validateValue: null,
            declaringType: typeof(ExtendedEntryField),
            propertyChanged: VerticalTextAlignmentPropertyChanged);

        public string VerticalTextAlignment
        {
            get { return (string)GetValue(VerticalTextAlignmentProperty); }
            set
            {
                SetValue(VerticalTextAlignmentProperty, value);
            }
        }

        /// <summary>
        /// Runs after each change of the property value, with the entry passed in as the bindable.
        /// </summary>
        private static void VerticalTextAlignmentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ExtendedEntryField entry = (ExtendedEntryField)bindable;
        }
    }
}
