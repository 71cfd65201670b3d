/*
 * Builds one list row for an order: a completion icon, the load order, the order number and the
 * customer name, side by side in a four-column grid. The child views bind by property name to the
 * cell's binding context, so whatever order the list assigns fills them without going through
 * CellItem. When the context changes, the cell copies it into CellItem. When the context is
 * cleared, the labels are reset so a recycled row does not keep old text.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public class A2_OrderCell : ViewCell
    {

        /// <summary>
        /// Bindable copy of the bound order, set from OnBindingContextChanged; the labels do not
        /// read it.
        /// </summary>
        public Order CellItem
        {
            get => (Order)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        /// <summary>
        /// Registered under the name "CellItem" so it matches the CLR property; it defaults to null
        /// and flows one way.
        /// </summary>
        public static readonly BindableProperty ItemProperty =
            BindableProperty.Create(propertyName: "CellItem",
                        returnType: typeof(Order),
                        declaringType: typeof(A2_OrderCell),
                        defaultValue: default(Order),
                        defaultBindingMode: BindingMode.OneWay);


        Label LoadNoLabel;
        Label ShipToLabel;
        Label OrdernoLabel;
        Image CompleteImage;

        const int _fontsize = 18;
        const int _fieldpad = 8;

        public A2_OrderCell()
        {
            CompleteImage = new Image();
            CompleteImage.SetBinding(Image.SourceProperty, "OrderStateIcon");
            CompleteImage.HorizontalOptions = LayoutOptions.Fill;
            CompleteImage.VerticalOptions = LayoutOptions.Fill;

            LoadNoLabel = new Label();
            LoadNoLabel.SetBinding(Label.TextProperty, "LoadOrder");
            LoadNoLabel.Margin = new Thickness(0, 0, 10, 0);
            LoadNoLabel.LineBreakMode = LineBreakMode.NoWrap;
            LoadNoLabel.HorizontalTextAlignment = TextAlignment.End;
            LoadNoLabel.VerticalTextAlignment = TextAlignment.Center;
            LoadNoLabel.HorizontalOptions = LayoutOptions.Fill;
            LoadNoLabel.VerticalOptions = LayoutOptions.Fill;
            // The indexer lookup needs a "LabelText" style in the application's resources before
            // any cell is built; a missing key makes it throw.
            LoadNoLabel.Style = (Style)Application.Current.Resources["LabelText"];


            ShipToLabel = new Label();
            ShipToLabel.SetBinding(Label.TextProperty, "CustomerName");
            ShipToLabel.LineBreakMode = LineBreakMode.NoWrap;
            ShipToLabel.VerticalTextAlignment = TextAlignment.Center;
            ShipToLabel.HorizontalOptions = LayoutOptions.Fill;
            ShipToLabel.VerticalOptions = LayoutOptions.Fill;
            ShipToLabel.Style = (Style)Application.Current.Resources["LabelText"];

            OrdernoLabel = new Label();
            OrdernoLabel.SetBinding(Label.TextProperty, "Orderno");
            OrdernoLabel.LineBreakMode = LineBreakMode.NoWrap;
            OrdernoLabel.VerticalTextAlignment = TextAlignment.Center;
            OrdernoLabel.HorizontalOptions = LayoutOptions.Fill;
            OrdernoLabel.VerticalOptions = LayoutOptions.Fill;
            OrdernoLabel.Style = (Style)Application.Current.Resources["LabelText"];

            var qgrid = new Grid();
            // Star widths .5, .5, 2 and 5 split the width left after padding by ratio: out of 8
            // parts the icon and load order get 1/16 each, the order number 1/4 and the customer
            // 5/8, so at 320 wide minus 17 of padding that is about 19, 19, 76 and 189.
            qgrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            qgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star)});
            qgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });
            qgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            qgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });


            qgrid.Children.Add(CompleteImage, 0, 0);
            qgrid.Children.Add(LoadNoLabel, 1, 0);
            qgrid.Children.Add(OrdernoLabel, 2, 0);
            qgrid.Children.Add(ShipToLabel, 3, 0);
            
            qgrid.Padding = new Thickness(15, 5, 2, 10);
            qgrid.RowSpacing = 2;
            View = qgrid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext != null)
            {
                // A context that is not an Order makes this cast throw.
                CellItem = (Order)(BindingContext);
            }
            else
            {
                // Clears the labels when the cell has no order bound; ClearValue keeps their
                // bindings, so a reused cell shows its next order.
                LoadNoLabel.ClearValue(Label.TextProperty);
                ShipToLabel.ClearValue(Label.TextProperty);
                OrdernoLabel.ClearValue(Label.TextProperty);

            }
        }
    }
}
