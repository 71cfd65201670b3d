/*
 * Code-behind for a settings screen: it builds its own SettingsPageViewModel as the binding
 * context, hides the navigation bar, and handles a connection test and two ways to leave the page.
 * On a failed connection test it picks one error message, logs it and shows it in an alert. Both
 * exit handlers first try to hide the keyboard, then hand off to the view model and pop the page.
 */
using System;
using NorviRio;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static BelvaVan.CPGlobals;

namespace BelvaVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : ContentPage
	{
        SettingsPageViewModel _viewmodel;
        public SettingsPage ()
        {
            InitializeComponent();
            _viewmodel = new SettingsPageViewModel();
            BindingContext = _viewmodel;
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected void PortTextChanged(object sender, TextChangedEventArgs args)
        {
            string txt = args.NewTextValue;
            if (String.IsNullOrEmpty(txt))
            {
                // Only empty text is handled here, by setting the port to zero; any non-empty text
                // is left untouched by this handler.
                _viewmodel.ServerPort = 0;            }
        }

        void TestConnection_clicked(object sender, EventArgs e)
        {
            int result = CPServer.TestConnection();
            if (result == 0)
            {
                DisplayAlert("Test Connection", "Success!", "Ok");
            } else
            {
                string errmess = "Unknown error attempting to test the connection.";
                // Result -17 shows LastError directly; otherwise the license state decides the
                // message, then a non-empty LastError, and the generic text is kept only if none
                // of these apply.
                if (result == -17)
                {
                    errmess = CPServer.LastError;
                }
                else
                if (CPServer.LicenseState == NorviRio.LicenseState.NoLicense)
                {
                    errmess = "This device is not licensed.";
                } else if (CPServer.LicenseState == NorviRio.LicenseState.NoConnection)
                {
                    errmess = "Unable to connect to the server.";
                } else if (CPServer.LastError.Length > 0)
                {
                    errmess = CPServer.LastError;
                }
                cputilities.Log(errmess);
                UserDialogs.Instance.Alert(errmess, "Error!");
            }
        }

        void GoBack(Object sender, EventArgs e)
        {
            // Any exception from the keyboard helper is swallowed, so leaving the page still goes
            // ahead.
            try
            {
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            }
            catch (Exception ex)
            {

            }
            // The view model's CheckForChanges runs before the page is popped.
            _viewmodel.CheckForChanges();
            Navigation.PopAsync();
        }

        void CancelBack(Object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            }
            catch (Exception ex)
            {

            }
            // Uses Cancel rather than CheckForChanges before popping the page.
            _viewmodel.Cancel();
            Navigation.PopAsync();
        }
    }
}
