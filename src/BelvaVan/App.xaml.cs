/*
 * Sets up the Xamarin.Forms application. The constructor loads the XAML resources, then
 * InitializeGlobals creates the shared settings and network service, enlarges sizing resources on
 * wide displays and records a folder path, before the app name is set and a navigation page opens
 * on the truck list. InitializeComponent must run first because the resize code reads values that
 * App.xaml defines. Sleep and resume are passed on to the shared service, and sleep also hides the
 * keyboard.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BelvaVan
{
    public partial class App : Application
    {
        public static NorviRio.CPConnection Connection;

        public static string MacAddr { get; set; }

        public static int ScreenHeight { get; set; }

        public static int ScreenWidth { get; set; }

        public object Globals { get; private set; }

        public App()
        {
            InitializeComponent();

            InitializeGlobals();

            // This runs after InitializeGlobals because that method puts a new CPSettings into
            // CPGlobals.Settings, which would replace a value set earlier.
            CPGlobals.Settings.AppName = "TRKS";

            MainPage = new NavigationPage(new A1_TruckListPage());

        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // The keyboard is hidden through whatever platform implementation of IKeyboardHelper
            // is registered with DependencyService.
            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            CPGlobals.CPServer.OnAppSleep();
        }

        protected override void OnResume()
        {
            CPGlobals.CPServer.OnAppWake();
        }
        private void InitializeGlobals()
        {
            CPGlobals.Settings = new CPSettings();
            CPGlobals.CPServer = NorviRio.CpNetService.InitializeService(CPGlobals.Settings);

            // MainDisplayInfo.Width is in pixels. Above 720, each size resource is multiplied by
            // 1.2 (a font size of 20 becomes 24) before MainPage is built, so the truck list page
            // reads the enlarged values.
            if (DeviceDisplay.MainDisplayInfo.Width > 720)
            {
                //large screen
                double fontSize = (double)Application.Current.Resources["LgFontSize"];
                // The (double) unbox only works if the resource is stored as a double.
                double biggerFontSize = fontSize * 1.2;
                Application.Current.Resources["LgFontSize"] = biggerFontSize;

                fontSize = (double)Application.Current.Resources["GiantFontSize"];
                biggerFontSize = fontSize * 1.2;
                Application.Current.Resources["GiantFontSize"] = biggerFontSize;

                fontSize = (double)Application.Current.Resources["StdFontSize"];
                biggerFontSize = fontSize * 1.2;
                Application.Current.Resources["StdFontSize"] = biggerFontSize;

                fontSize = (double)Application.Current.Resources["SmallFontSize"];
                biggerFontSize = fontSize * 1.2;
                Application.Current.Resources["SmallFontSize"] = biggerFontSize;

                fontSize = (double)Application.Current.Resources["FocusedFontSize"];
                biggerFontSize = fontSize * 1.2;
                Application.Current.Resources["FocusedFontSize"] = biggerFontSize;

                double rowHeight = (double)Application.Current.Resources["StdRowHeight"];
                double biggerRowHeight = rowHeight * 1.2;
                Application.Current.Resources["StdRowHeight"] = biggerRowHeight;

                // Each unbox must match its XAML type: LgRowHeight is x:Int16, and unboxing it as
                // double would throw InvalidCastException. LgRowHeight 75 becomes 90.
                short lgRowHeight = (short)Application.Current.Resources["LgRowHeight"];
                // Convert.ToInt16 rounds instead of truncating, so 76 becomes 91.2 and then 91.
                short biggerLgRowHeight = Convert.ToInt16(lgRowHeight * 1.2);
                Application.Current.Resources["LgRowHeight"] = biggerLgRowHeight;

                CPGlobals.DisplayType = "Large";
            }
            else
            {
                CPGlobals.DisplayType = "Small";
            }

            // Points Repository.DBLocation at the user's Personal folder.
            Repository.DBLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

    }
}
