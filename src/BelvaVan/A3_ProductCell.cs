/*
 * Shows one order line as a list cell and writes the user's edits back to storage. When the cell
 * gets a non-null binding context, it stores the item in CellItem and rebuilds the whole view
 * tree. The controls that appear are chosen from IsLocked, Notes and InternalNotes as they stand
 * at that moment: a switch or a checked icon, an editable or read-only internal note, and an
 * optional notes row. Tapping the quantity button opens a popup, parses the reply and saves.
 * Toggling the done switch or leaving the notes editor also saves the whole item through
 * Repository.OrderItemDB.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BelvaVan
{
    /// <summary>
    /// ViewCell whose View is replaced each time the binding context changes. The control fields
    /// refer to the controls of the most recently built view.
    /// </summary>
    public class A3_ProductCell : ViewCell
    {
        // VARIABLES

        Label ProductLabel;
        Label PltnmeLabel;
        Label ProdDescLabel;
        Label NotesLabel;
        /// <summary>
        /// Opens the quantity popup. It shares the same grid cell as QtyLabel, and the two are
        /// bound to IsLocked in opposite senses.
        /// </summary>
        ExtendedButton QtyEntryButton;
        /// <summary>
        /// Read-only quantity that shows while the item is locked, in the place the entry button
        /// takes while it is unlocked.
        /// </summary>
        Label QtyLabel;

        MyEditorField IntNotesEntry;
        Label IntNotesLabel;

       /// <summary>
       /// Only one of DoneSwitch and CheckboxIcon is created per build, depending on IsLocked. The
       /// other stays null.
       /// </summary>
       Switch DoneSwitch;

       Image CheckboxIcon;

        bool _qtyFocused = false;

        // PARAMETERS

        public static readonly BindableProperty ItemProperty =
            BindableProperty.Create("CellItem", typeof(OrderItem), typeof(A3_ProductCell), null, BindingMode.OneWay); 

        /// <summary>
        /// Backed by ItemProperty, which is registered under the name "CellItem" with a null
        /// default. OnBindingContextChanged sets it before BuildCell reads it, so BuildCell never
        /// sees it null.
        /// </summary>
        public OrderItem CellItem
        {
            get { return (OrderItem)GetValue(ItemProperty); }
            set { SetValue(ItemProperty, value); }
        }

        // CONSTRUCTOR

        public A3_ProductCell()
        {
            // No view is built here. The cell has no content until a non-null binding context
            // arrives.
            NotesLabel = null;
            IntNotesEntry = null;
        }

        // METHODS

        private Xamarin.Forms.View BuildCell()
        {
            // Build Product Label

            ProductLabel = new Label();
            // Binding paths such as "Product" resolve against the cell's binding context, which is
            // the same OrderItem that was just stored in CellItem.
            ProductLabel.SetBinding(Label.TextProperty, "Product");
            ProductLabel.LineBreakMode = LineBreakMode.NoWrap;
            ProductLabel.VerticalTextAlignment = TextAlignment.Center;
            ProductLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            ProductLabel.HorizontalOptions = LayoutOptions.Fill;
            ProductLabel.VerticalOptions = LayoutOptions.Fill;
            // Styles and colours are looked up by key in the application resources. A missing key
            // makes the indexer throw while the cell is being built.
            ProductLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);
            ProductLabel.FontAttributes = FontAttributes.Bold;


            // Build Plant Label

            PltnmeLabel = new Label();
            PltnmeLabel.SetBinding(Label.TextProperty, "Pltnme");
            PltnmeLabel.LineBreakMode = LineBreakMode.NoWrap;
            PltnmeLabel.VerticalTextAlignment = TextAlignment.Center;
            PltnmeLabel.HorizontalOptions = LayoutOptions.Fill;
            PltnmeLabel.VerticalOptions = LayoutOptions.Fill;
            PltnmeLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);
            PltnmeLabel.FontAttributes = FontAttributes.Bold;

            // Build Description Label

            ProdDescLabel = new Label();
            ProdDescLabel.SetBinding(Label.TextProperty, "ProdDesc");
            ProdDescLabel.LineBreakMode = LineBreakMode.NoWrap;
            ProdDescLabel.VerticalTextAlignment = TextAlignment.Center;
            ProdDescLabel.HorizontalOptions = LayoutOptions.Fill;
            ProdDescLabel.VerticalOptions = LayoutOptions.Fill;
            ProdDescLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);

            // Build Quanitity Button

            QtyEntryButton = new ExtendedButton();
            QtyEntryButton.SetBinding(Button.TextProperty, "QtyStr");
            QtyEntryButton.HorizontalTextAlignment = "End";
            QtyEntryButton.HorizontalOptions = LayoutOptions.Fill;
            QtyEntryButton.VerticalOptions = LayoutOptions.Start;
            QtyEntryButton.VerticalTextAlignment = "Start";
            QtyEntryButton.BackgroundColor = (Color)Application.Current.Resources["editableColor"];
            QtyEntryButton.Margin = new Thickness(0, 10, 0, 0);
            QtyEntryButton.Clicked += GetQty;
            QtyEntryButton.SetBinding(Button.IsVisibleProperty, new Binding("IsLocked", BindingMode.OneWay, new BooleanNegationConverter()));
            QtyEntryButton.SetBinding(Button.IsEnabledProperty, new Binding("IsLocked", BindingMode.OneWay, new BooleanNegationConverter()));
           

            // Build Quantity Label

            QtyLabel = new Label();
            QtyLabel.SetBinding(Label.TextProperty, "Qty");
            QtyLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End;
            QtyLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            QtyLabel.HorizontalOptions = LayoutOptions.End;
            QtyLabel.VerticalOptions = LayoutOptions.Start;
            QtyLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["DataText"]);
            QtyLabel.Margin = new Thickness(0, 10, 0, 0);
            QtyLabel.SetBinding(Label.IsVisibleProperty, "IsLocked");

            // Create an object instance to hold either the switch or the image

            CheckboxIcon = null;
            DoneSwitch = null;
            // The lock state is read once per build. A later change to IsLocked does not swap the
            // switch and the icon until the binding context changes and the cell is rebuilt.
            if (CellItem.IsLocked == true)
            {
                CheckboxIcon = new Image();
                CheckboxIcon.Source = (string)Application.Current.Resources["CheckedBoxIcon"];
                CheckboxIcon.HorizontalOptions = LayoutOptions.Fill;
                CheckboxIcon.VerticalOptions = LayoutOptions.Fill;
            
            }
            else
            {
                DoneSwitch = new Switch();
                DoneSwitch.SetBinding(Switch.IsToggledProperty, "IsComplete");
                DoneSwitch.OnColor = Color.Green;
                // Each toggle saves the whole item through OnDoneChange. The new state reaches the
                // item through the IsComplete binding.
                DoneSwitch.Toggled += OnDoneChange;
                DoneSwitch.HorizontalOptions = LayoutOptions.Start;
            }
            // Build Grid to hold labels and button

            Grid LabelGrid = new Grid();
            LabelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            LabelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Column 0 has a fixed width and the other two split the rest 7:2. On a 400-unit-wide
            // grid, ignoring spacing, 315 remains, giving 245 for the description column and 70
            // for the quantity column.
            LabelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85, GridUnitType.Absolute) }); // Hold switch or lock
            LabelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });   //Description and product
            LabelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });   // Quantity
            // The product name sits in column 0 above the switch or icon. The plant name takes the
            // wide column in the top row.
            LabelGrid.Children.Add(ProductLabel, 0, 0);
            LabelGrid.Children.Add(PltnmeLabel, 1, 0);
            LabelGrid.Children.Add(QtyEntryButton, 2, 0);
            // Spanning both rows keeps the quantity level with both text rows. QtyLabel gets the
            // same span because it overlaps the button in the same cell.
            Grid.SetRowSpan(QtyEntryButton, 2);
            LabelGrid.Children.Add(QtyLabel, 2, 0);
            Grid.SetRowSpan(QtyLabel, 2);

            // The branch above always leaves exactly one of DoneSwitch and CheckboxIcon non-null,
            // so exactly one of these adds runs.
            if (DoneSwitch != null)
            {
                LabelGrid.Children.Add(DoneSwitch, 0, 1);
            }
            else if (CheckboxIcon != null)
            {
                LabelGrid.Children.Add(CheckboxIcon, 0, 1);
            }
            
            LabelGrid.Children.Add(ProdDescLabel, 1, 1);



            // Build Notes Label Grid

            StackLayout stack = new StackLayout();
            stack.Orientation = StackOrientation.Vertical;
            stack.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.VerticalOptions = LayoutOptions.FillAndExpand;
            stack.Spacing = 0;
            stack.Margin = new Thickness(3, 3, 3, 3);
            stack.Children.Add(LabelGrid);

            // Check if there are any notes

            if ((CellItem.Notes != null) && (CellItem.Notes != ""))
            {
                Grid NotesGrid = null;

                NotesLabel = new Label();
                NotesLabel.SetBinding(Label.TextProperty, "Notes");
                NotesLabel.Margin = new Thickness(0, 0, 5, 0);
                NotesLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start;
                NotesLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
                NotesLabel.VerticalOptions = LayoutOptions.Start;
                NotesLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);

                NotesGrid = new Grid();
                NotesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // Same column widths as LabelGrid, so the notes line up under the description.
                // Spanning columns 1 and 2 gives the label the full 7* plus 2* width.
                NotesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85, GridUnitType.Absolute) });
                NotesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
                NotesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                NotesGrid.Children.Add(NotesLabel, 1, 0);
                Grid.SetColumnSpan(NotesLabel, 2);
                NotesGrid.Padding = new Thickness(0, 0, 2, 0);
                NotesGrid.Margin = new Thickness(0, 0, 0, 0);
                NotesGrid.RowSpacing = 2;
                stack.Children.Add(NotesGrid);
            }

            // Build locked or unlocked internal notes, and put it into a grid

            IntNotesEntry = null;
            IntNotesLabel = null;
            // Unlocked items always get an editor, even when InternalNotes is empty, and the
            // placeholder shows in that case. Locked items get a label only when there is text to
            // show.
            if (CellItem.IsLocked == false)
            {
                IntNotesEntry = new MyEditorField();
                IntNotesEntry.SetBinding(Editor.TextProperty, "InternalNotes");
                IntNotesEntry.Keyboard = Keyboard.Default;
                IntNotesEntry.HorizontalOptions = LayoutOptions.FillAndExpand;
                IntNotesEntry.VerticalOptions = LayoutOptions.Fill;
                IntNotesEntry.BackgroundColor = (Color)Application.Current.Resources["editableColor"];
                IntNotesEntry.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);
                IntNotesEntry.AutoSize = EditorAutoSizeOption.TextChanges;
                IntNotesEntry.Placeholder = "Add a Note";
                // Caps typed notes at 200 characters. Text already bound from the item is not
                // trimmed by this setting.
                IntNotesEntry.MaxLength = 200;
                // Leaving the editor is the save point for note edits. By then the Editor's Text
                // binding has already pushed the typed text into InternalNotes.
                IntNotesEntry.Unfocused += OnNotesUnfocused;
                IntNotesEntry.SetBinding(Editor.IsEnabledProperty, new Binding("IsLocked", BindingMode.TwoWay, new BooleanNegationConverter()));
                IntNotesEntry.SetBinding(Editor.IsVisibleProperty, new Binding("IsLocked", BindingMode.TwoWay, new BooleanNegationConverter()));
            }
            else
            {
                if ((CellItem.InternalNotes != null) && (CellItem.InternalNotes != ""))
                {
                    IntNotesLabel = new Label();
                    IntNotesLabel.SetBinding(Label.TextProperty, "InternalNotes");
                    IntNotesLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
                    IntNotesLabel.VerticalOptions = LayoutOptions.Fill;
                    IntNotesLabel.Style = (Xamarin.Forms.Style)(Xamarin.Forms.Application.Current.Resources["LabelText"]);
                    IntNotesLabel.SetBinding(Label.IsVisibleProperty, "IsLocked");
                }
            }
            // Build Internal notes grid, and display either label or entry

            if ((IntNotesEntry != null) || (IntNotesLabel != null))
            {
                Grid IntGrid = new Grid();
                IntGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // The control goes in column 1 and spans the three star columns, so the 70-unit
                // column 0 plus 15 units of left padding indent the note.
                IntGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70, GridUnitType.Absolute) });
                IntGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
                IntGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                IntGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                if (IntNotesEntry != null)
                {
                    IntGrid.Children.Add(IntNotesEntry, 1, 0);
                    Grid.SetColumnSpan(IntNotesEntry, 3);
                }
                else if (IntNotesLabel != null)
                {
                    IntGrid.Children.Add(IntNotesLabel, 1, 0);
                    Grid.SetColumnSpan(IntNotesLabel, 3);
                }

                IntGrid.Padding = new Thickness(15, 0, 2, 0);
                IntGrid.Margin = new Thickness(0, 0, 0, 0);
                IntGrid.RowSpacing = 2;
                stack.Children.Add(IntGrid);
            }

            return stack;
        }

        /// <summary>
        /// Rebuilds the whole view for every non-null context so the choice of controls matches the
        /// new item. A null context leaves the old view and CellItem unchanged.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            // Get current data available from the binding context (an instance of our OrderItem object).
            // Build and populate the cell using the user's data.  Display the cell.

            base.OnBindingContextChanged();

            if (this.BindingContext != null)
            {
                // CellItem must be set before BuildCell runs, because BuildCell reads IsLocked,
                // Notes and InternalNotes from it. The cast throws if the context is not an
                // OrderItem.
                CellItem = (OrderItem)this.BindingContext;
                View = BuildCell();
            }
        }

        /// <summary>
        /// Button handler. It awaits the wrapper and discards the constant 0 it returns.
        /// </summary>
        async void GetQty(object sender, EventArgs e)
        {
            await GetQtyWrapper().ConfigureAwait(false);
        }

        async Task<int> GetQtyWrapper()
        {
            // Display Pop up to get a new quantity from the user and save it in the 
            // database.

            string InputStr = await A3_EnterQtyPopupDialog.GetNewQuantityAsync(CellItem.QtyStr);

            // A null or empty reply is treated as a quantity of zero and is saved straight away.
            if (string.IsNullOrEmpty(InputStr))
            {
                 CellItem.Qty = 0;
                Repository.OrderItemDB.SaveOrderItem(CellItem);
            }
            else
            {
                // A reply identical to the current QtyStr counts as no change, so nothing is
                // parsed or saved.
                if (InputStr != CellItem.QtyStr)
                {
                    // Starting from the current quantity means a failed conversion leaves InputQty
                    // unchanged, so the check below skips the save after the alert.
                    double InputQty = CellItem.Qty;
                    try
                    {
                        // Parsing uses the current culture. Text such as "abc" throws
                        // FormatException, which is caught below and shown as an alert.
                        InputQty = Convert.ToDouble(InputStr);
                    }
                   
                    catch
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("Unable to convert the value you entered to a number.", "Error!");
                    }

                    // Compares parsed values, not text. For example, if QtyStr reads "3", a reply
                    // of "03" passes the text check, parses to 3, equals Qty and is not saved.
                    if (InputQty != CellItem.Qty)
                    {
                        CellItem.Qty = InputQty;
                        Repository.OrderItemDB.SaveOrderItem(CellItem);
                    }

                }
    
            }
            // Raises a change notification for CellItem on every path, including when nothing was
            // saved.
            this.OnPropertyChanged("CellItem");

            return 0;
        }

        /// <summary>
        /// Saves the entire item, not just the flag. The toggled value reaches the item through the
        /// switch's IsComplete binding.
        /// </summary>
        public void OnDoneChange(object sender, ToggledEventArgs e)
        {
            if (CellItem != null)
                Repository.OrderItemDB.SaveOrderItem(CellItem);
        }

        /// <summary>
        /// Saves the whole item when the loader leaves the internal notes editor.
        /// </summary>
        public void OnNotesUnfocused(object sender, FocusEventArgs e)
        {
            // The null check covers a cell whose binding context was never set.
            if (CellItem != null)
                Repository.OrderItemDB.SaveOrderItem(CellItem);
        }


    }

    /// <summary>
    /// Editor subclass that adds no members of its own. It is the control type used for the
    /// editable internal notes.
    /// </summary>
    public class MyEditorField : Editor
    {
        public MyEditorField() { }
    }
}
