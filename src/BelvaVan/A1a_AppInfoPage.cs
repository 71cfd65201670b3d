/*
 * Builds a code-only Xamarin.Forms page that explains what the truck-list colors mean, using demo
 * trucks from its view model. The constructor stacks four parts top to bottom: a banner with a
 * back button and title, an intro label, a column heading grid, and a scrollable list with one row
 * grid per demo truck. Each truck row comes from the shared A1_TruckCell template, gets the truck
 * as its binding context, and gets an extra notes label in that truck's background color. The back
 * button and the hardware back key both end in one pop from the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Runtime.CompilerServices;
namespace BelvaVan
{
	public class A1a_AppInfoPage : ContentPage {
        /// <summary>
        /// Holds the view model that serves as the page's binding context and supplies the
        /// DemoTrucks sequence the constructor reads.
        /// </summary>
        A1a_AppInfoPageViewModel _viewmodel;
        public A1a_AppInfoPage()
		{
            _viewmodel = new A1a_AppInfoPageViewModel();
            this.BindingContext = _viewmodel;
            // The built-in navigation bar is hidden because BannerGrid below supplies the back
            // button and title.
            NavigationPage.SetHasNavigationBar(this, false);

            StackLayout PageStack = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };

            // Every resource lookup here is cast directly, so a missing key or a value of another
            // type throws while the page is being built.
            Grid BannerGrid = new Grid()
            {
                RowSpacing = 0,
                ColumnSpacing = 10,
                HeightRequest = 50,
                Margin = new Thickness(0, 0, 0, 0),
                BackgroundColor = (Color)Application.Current.Resources["bannerColor"]
            };

            BannerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            // The seven columns are 5, 50, star, 50, 50, 50 and 5 wide: the back button sits in
            // the first 50-wide column, and the title starts in the star column and spans it plus
            // the next two 50-wide columns.
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            BannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });

            ImageButton UndoBtn = new ImageButton
            {
                Source = (string)Application.Current.Resources["BackIcon"],
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
            };
            UndoBtn.Clicked += GoBack;
            BannerGrid.Children.Add(UndoBtn, 1, 0);

            Label entrylabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 0, 0, 0),
                MinimumHeightRequest = 40,
                Style = (Style)Application.Current.Resources["TitleText"],
                BackgroundColor = (Color)Application.Current.Resources["bannerColor"],
                TextColor = Color.White,
                Text = "Application Info",
            };
            BannerGrid.Children.Add(entrylabel, 2, 0);
            Grid.SetColumnSpan(entrylabel, 3);

            PageStack.Children.Add(BannerGrid);

            entrylabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                MinimumHeightRequest = 40,
                Style = (Style)Application.Current.Resources["LabelText"],
                Text = "Here are what the colors in the truck list mean:",
            };
            PageStack.Children.Add(entrylabel);




            Label tnoteLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["LabelText"],
                Text = "Truck #" };
            Label tnameLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["LabelText"],
                Text = "Truck Name"
            };
            Label baynolabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["LabelText"],
                Text = "Bay"
            };


            // Sets the heading row height from a shared resource, while HeadingGrid itself
            // requests a fixed 40 in height.
            Double rowheights = (Double)Application.Current.Resources["StdRowHeight"];
            Grid HeadingGrid = new Grid
            {
                Margin = new Thickness(3, 0, 3, 0), 
                VerticalOptions = LayoutOptions.Start,
                ColumnSpacing = 5, HeightRequest = 40,
                BackgroundColor = (Color)Application.Current.Resources["listHeadingColor"]
            };

            HeadingGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowheights) });  // HEADINGS
            // Column 0 stays empty and the labels go in columns 1 to 3. Star widths split the
            // space left after margins and spacing by weight 1 : 2 : 5 : 0.7, so the name column
            // gets 5 / 8.7, about 57 percent.
            HeadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            HeadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            HeadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            HeadingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.7, GridUnitType.Star) });
           
            HeadingGrid.Children.Add(tnoteLabel, 1, 0);
            HeadingGrid.Children.Add(tnameLabel, 2, 0);
            HeadingGrid.Children.Add(baynolabel, 3, 0);
            PageStack.Children.Add(HeadingGrid);
            

            StackLayout OuterStackLayout = new StackLayout()
            { 
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            // A 1-unit-high gray label with empty text serves as a horizontal rule. This one sits
            // above the first truck, and each truck is followed by another.
            entrylabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 0, 0, 0),
                BackgroundColor = Color.Gray,
                HeightRequest = 1,
                Text = ""
            };
            OuterStackLayout.Children.Add(entrylabel);

            foreach (Truck tr in _viewmodel.DemoTrucks)
            {
                // Gets a fresh Grid from the shared truck-row template for each truck. The two
                // star rows are appended after any rows the template already defines.
                Grid TruckGrid = A1_TruckCell.Get_A1_TruckCell();

                TruckGrid.Margin = new Thickness(3, 0, 3, 0);
                TruckGrid.HeightRequest = 75;

                TruckGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                TruckGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // BGColor and LoadNotes are copied onto the label here rather than bound, so later
                // changes to the truck do not update this label.
                entrylabel = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = tr.BGColor,
                    Text = tr.LoadNotes
                };
                // Places the notes label at column 1, row 2, spanning three columns and two rows,
                // so it fills the rows just appended to the template grid.
                TruckGrid.Children.Add(entrylabel, 1, 2);
                Grid.SetColumnSpan(entrylabel, 3);
                Grid.SetRowSpan(entrylabel, 2);

                // Setting the truck as BindingContext lets any bindings inside the template grid
                // resolve against this truck.
                TruckGrid.BindingContext = tr;
                OuterStackLayout.Children.Add(TruckGrid);

                // horizontal line at end of L2
                entrylabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Margin = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Gray,
                    HeightRequest = 1,
                    Text = ""
                };
                OuterStackLayout.Children.Add(entrylabel);

            }
            // Only the truck list is wrapped in the ScrollView, so the banner, intro text and
            // headings stay in place while the list scrolls.
            ScrollView AppGrid = new ScrollView
            {
                Content = OuterStackLayout,
            };
            PageStack.Children.Add(AppGrid);

            this.Content = PageStack;
		}

        /// <summary>
        /// Handles the banner's back button: it calls CPGlobals.Click first, then reuses
        /// OnBackButtonPressed so both back paths close the page the same way.
        /// </summary>
        void GoBack(object sender, EventArgs e)
        {
            CPGlobals.Click();
            OnBackButtonPressed();
        }
        /// <summary>
        /// Returning true marks the back press as handled, so the platform's default back handling
        /// does not run as well. PopAsync is started without being awaited, and the method returns
        /// before the pop animation finishes.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Navigation.PopAsync();

            return true;
        }
    }
}
