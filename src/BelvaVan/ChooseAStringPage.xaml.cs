/*
 * Shows this page modally and hands back the item the user picks as an awaitable result.
 * ChooseAString pushes the page and waits on a TaskCompletionSource. OnBackButtonPressed completes
 * it with the view model's selected item, and CancelBack completes it with null. The page is
 * popped after that wait ends.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelvaVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChooseAStringPage : ContentPage
    {
        /// <summary>
        /// Static, so each new page overwrites it; while no page has set it, ChooseAString returns
        /// null.
        /// </summary>
        static INavigation _navigation;

        ChooseAStringViewModel _viewmodel;

        private TaskCompletionSource<CodeNamePair> _taskCompletionSource = null;

        public ChooseAStringPage(INavigation navigation, ChooseAStringViewModel vm)
        {
            InitializeComponent();

            _navigation = navigation;
            _viewmodel = vm;

            BindingContext = _viewmodel;

            NavigationPage.SetHasNavigationBar(this, false);
        }

        public async Task<CodeNamePair> ChooseAString(string hidecode = null)
        {
            if (_navigation == null)
                return null;

            if (hidecode != null)
                _viewmodel.HideCode(hidecode);

            await _navigation.PushModalAsync(this);

            // The completion source is created only after the push finishes, so a back press
            // before then completes nothing.
            CodeNamePair result = await GetString();

            await _navigation.PopModalAsync();

            return result;
        }

        void UpdateViewmodel(ChooseAStringViewModel vm)
        {
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
        }

        protected override void OnDisappearing()
        {
            _viewmodel.ClearHidden();
        }

        void OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            CodeNamePair item = (CodeNamePair)e.Item;

            _viewmodel.SetSelectedItem(item);
        }

        void GoBack(object sender, System.EventArgs e)
        {
            CPGlobals.Click();
            OnBackButtonPressed();
        }

        protected override bool OnBackButtonPressed()
        {
            CodeNamePair result = _viewmodel.GetSelectedItem();
            if (_taskCompletionSource != null)
                _taskCompletionSource.SetResult(result);

            // Clearing it makes a second press skip SetResult, which would throw on an already
            // completed task.
            _taskCompletionSource = null;

            // Returning true blocks the default back navigation; ChooseAString pops the page
            // itself once its await ends.
            return true;
        }

        private Task<CodeNamePair> GetString()
        {
            _taskCompletionSource = new TaskCompletionSource<CodeNamePair>();
            return _taskCompletionSource.Task;
        }

        void CancelBack(object sender, System.EventArgs e)
        {
            CPGlobals.Click();
            // A null result tells the caller that nothing was chosen.
            if (_taskCompletionSource != null)
                _taskCompletionSource.SetResult(null);

            _taskCompletionSource = null;
        }
    }
}
