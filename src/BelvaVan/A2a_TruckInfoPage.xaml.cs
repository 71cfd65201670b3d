/*
 * Shows a truck's details on a page without a navigation bar, bound to a view model built from the
 * given truck. Both the on-screen back button and the hardware back button run the same exit: hide
 * the keyboard, save, warn if the save failed, then leave.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace BelvaVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class A2a_TruckInfoPage : ContentPage
    {
        A2a_TruckInfoPageViewModel _viewmodel;

        public A2a_TruckInfoPage(Truck truck)
        {
            InitializeComponent();

            _viewmodel = new A2a_TruckInfoPageViewModel(truck);
            BindingContext = _viewmodel;

            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void GoBack(System.Object sender, System.EventArgs e)
        {
            BelvaVan.CPGlobals.Click();
            // Going through OnBackButtonPressed means the on-screen button saves exactly as
            // hardware back does.
            OnBackButtonPressed();
        }

        protected override bool OnBackButtonPressed()
        {
            // try to hide the keyboard

            try
            {
                // Hiding the keyboard is best effort; any exception is swallowed so the save and
                // navigation still run.
                DependencyService.Get<IKeyboardHelper>(DependencyFetchTarget.GlobalInstance).HideKeyboard();
            }
            catch(Exception e)
            {

            }

            _viewmodel.SaveAnyChanges();

            // If the flag is still set after saving, the upload is treated as failed, and the
            // repository's last error is shown.
            if(_viewmodel.TheTruck.UnsavedChanges)
            {
                string msg = "Error updating the server. Revisit this screen to re-attempt the upload.\n";
                msg += "The error was: " + Repository.TruckDB.LastError;

                UserDialogs.Instance.Alert(msg, "Error!");
            }

            // The page is popped even after an error alert. Returning true marks the back press as
            // handled.
            Navigation.PopAsync();
            return true;
        }
    }
}
