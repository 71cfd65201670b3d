/*
 * Displays one Truck as a list cell with two rows: state icon, number, name and bay on top, and
 * the loader name below, over a background colour taken from the item. The grid is built once, on
 * the first binding context change, and every control binds by property path, so a reused cell
 * shows whichever Truck it is handed next. CellItem holds that same context as a typed bindable
 * property.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public class A1_TruckCell : ViewCell
    {
        #region Propreties

        /// <summary>
        /// Registered under the name CellItem with a null default and one-way binding; the getter
        /// casts the stored object back to Truck.
        /// </summary>
        public static readonly BindableProperty ItemProperty =
            BindableProperty.Create("CellItem", typeof(Truck), typeof(A1_TruckCell), null, BindingMode.OneWay);
        public Truck CellItem
        {
            get { return (Truck)GetValue(ItemProperty); }
            set
            {
                SetValue(ItemProperty, value);
            }
        } // Truck CellItem

        const int _fontsize = 18;
        const int _fieldpad = 8;

        #endregion

        #region Factory

        /// <summary>
        /// Builds the layout with no data in it; every value comes from bindings resolved against
        /// the BindingContext the grid inherits from the cell.
        /// </summary>
        public static Grid Get_A1_TruckCell()
        {
            var img = new Image();
            img.SetBinding(Image.SourceProperty, "TruckStateIconBlue");
            img.HorizontalOptions = LayoutOptions.Fill;
            img.VerticalOptions = LayoutOptions.Fill;

            Label l1;
            {
                l1 = new Label();
                l1.SetBinding(Label.TextProperty, "TruckNo");
                l1.LineBreakMode = LineBreakMode.NoWrap;
                l1.HorizontalTextAlignment = TextAlignment.Start;
                l1.VerticalTextAlignment = TextAlignment.Center;
                l1.HorizontalOptions = LayoutOptions.Fill;
                l1.VerticalOptions = LayoutOptions.Fill;
                // Style and opacity come from the bound Truck rather than being fixed here, so one
                // layout can look different per item; the other labels repeat both bindings.
                l1.SetBinding(Label.StyleProperty, "TruckTextStyle");
                l1.SetBinding(Label.OpacityProperty, "Opacity");
            }

            Label l2;
            {
                l2 = new Label();
                l2.SetBinding(Label.TextProperty, "TruckName");
                l2.Margin = new Thickness(0, 0, 10, 0);
                l2.LineBreakMode = LineBreakMode.NoWrap;
                l2.HorizontalTextAlignment = TextAlignment.Start;
                l2.VerticalTextAlignment = TextAlignment.Center;
                l2.HorizontalOptions = LayoutOptions.Fill;
                l2.VerticalOptions = LayoutOptions.Fill;
                l2.SetBinding(Label.StyleProperty, "TruckTextStyle");
                l2.SetBinding(Label.OpacityProperty, "Opacity");
            }

            Label l3;
            {
                l3 = new Label();
                l3.SetBinding(Label.TextProperty, "BayStr");
                l3.LineBreakMode = LineBreakMode.NoWrap;
                l3.HorizontalTextAlignment = TextAlignment.Center;
                l3.VerticalTextAlignment = TextAlignment.Center;
                l3.HorizontalOptions = LayoutOptions.Fill;
                l3.VerticalOptions = LayoutOptions.Fill;
                l3.SetBinding(Label.StyleProperty, "TruckTextStyle");
                l3.SetBinding(Label.OpacityProperty, "Opacity");
            }

            var l4 = new Label();
            {
                l4.SetBinding(Label.TextProperty, "LoaderNameStr");
                l4.Margin = new Thickness(0, 0, 10, 0);
                l4.LineBreakMode = LineBreakMode.NoWrap;
                l4.HorizontalTextAlignment = TextAlignment.Start;
                l4.VerticalTextAlignment = TextAlignment.Center;
                l4.HorizontalOptions = LayoutOptions.Fill;
                l4.VerticalOptions = LayoutOptions.Fill;
                l4.SetBinding(Label.StyleProperty, "TruckTextStyle");
                l4.SetBinding(Label.OpacityProperty, "Opacity");
            }


                   
            // Column widths are star ratios 1 : 2 : 5 : 0.5 out of 8.5, so a row 340 units wide
            // gives 40, 80, 200 and 20. Each child entry reads view, column, row.
            var grid = new Grid()
            {
                RowDefinitions = {
                  new RowDefinition { Height = new GridLength(1, GridUnitType.Star)},
                  new RowDefinition { Height = new GridLength(1, GridUnitType.Star)}
                },
                ColumnDefinitions = {
                  new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                  new ColumnDefinition{ Width = new GridLength(2, GridUnitType.Star)},
                  new ColumnDefinition{ Width = new GridLength(5, GridUnitType.Star)},
                  new ColumnDefinition{ Width = new GridLength(0.5, GridUnitType.Star)},
                },
                Children = {
                    {img, 0, 0},
                    {l1, 1, 0},
                    {l2, 2, 0},
                    {l3, 3, 0},
                    {l4, 2, 1},
                },
            };
            // The loader label covers the name and bay columns, 220 of 340 units in the example
            // above.
            Grid.SetColumnSpan(l4, 2);
            grid.Padding = new Thickness(0, 3, 0, 3);
            grid.RowSpacing = 2;
            grid.SetBinding(Grid.BackgroundColorProperty, "BGColor");
            // 40 minus 3 + 3 padding and 2 row spacing leaves 32, so each star row gets about 16
            // units.
            grid.HeightRequest = 40;

            return grid;
        }
        #endregion

        #region Events

        /// <summary>
        /// Runs whenever the cell's binding context changes, including when a recycled cell
        /// receives another item.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Only the first call builds the grid; later calls keep it, and its bindings follow
            // the new context.
            if (View == null)
            {
                View = Get_A1_TruckCell();
            }
            // A null context is skipped, so CellItem keeps its previous Truck; a non-null context
            // that is not a Truck makes the cast throw InvalidCastException.
            if (this.BindingContext != null)
                CellItem = (Truck)this.BindingContext;
        }
        #endregion
    }
}
