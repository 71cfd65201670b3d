using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace BelvaVan
{
	public partial class A3_EnterQtyPopupDialog : PopupPage
	{
		//
		// Keep as static to allow return on back pressed
		//
		static INavigation _navigation;
		TaskCompletionSource<string> _taskCompletionSource;
		private static A3_EnterQtyPopupDialog _popup;
		string _defaultvalue;

		public static void SetNavigation(INavigation navigation)
		{
			_navigation = navigation;
			if (_popup == null)
			{
				_popup = new A3_EnterQtyPopupDialog();
			}
		}

		// The popup is shown on the UI thread and this thread waits for the answer, so it is for
		// callers off the UI thread; a UI event handler awaits GetNewQuantityAsync instead.
		public static string GetNewQuantity(string defvalue)
		{
			return Device.InvokeOnMainThreadAsync(() => GetNewQuantityAsync(defvalue)).Result;
		}

		public static async Task<string> GetNewQuantityAsync(string defvalue)
		{
			// SetNavigation also creates the popup, so after this check _popup is never null.
			if (_navigation == null)
				throw new Exception("Called Quantity popup before it was initialized.");

			// The single popup instance is reused, so its text and default must be reset on every
			// call.
			_popup.QtyEntry.Text = defvalue;
			_popup._defaultvalue = defvalue;

			await _navigation.PushModalAsync(_popup);

			// Completes only when Save, Cancel, the back key or a background tap sets a result;
			// the caller then closes the popup.
			string retvalue = await _popup.GetString();

			await _navigation.PopModalAsync();
			return retvalue;
		}

		// Define as singleton
		A3_EnterQtyPopupDialog()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Fix for entryboxes not being selected with keypress initially.
			QtyEntry.Unfocus();
			QtyEntry.Focus();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
		}

		Task<string> GetString()
		{
			_taskCompletionSource = new TaskCompletionSource<string>();
			return _taskCompletionSource.Task;
		}

		protected override bool OnBackButtonPressed()
		{
			// Returned as typed, with no numeric check, so it may be empty.
			string retvalue = _popup.QtyEntry.Text;

			// A second tap or back press before the popup closes finds the answer already given.
			_taskCompletionSource?.TrySetResult(retvalue);
			_taskCompletionSource = null;

			// Indicate we have processed the keypress already
			return true;
		}

		void OnOkButtonTapped(object sender, EventArgs e)
		{
			OnBackButtonPressed();
		}

		void OnCancelButtonTapped(object sender, EventArgs e)
		{
			// Beware if called before construct...
			if (_popup == null)
				_taskCompletionSource?.TrySetResult(null);
			else
				_taskCompletionSource?.TrySetResult(_popup._defaultvalue);
		}

		protected override bool OnBackgroundClicked()
		{
			// Null tells the caller the popup was dismissed without a choice.
			_taskCompletionSource?.TrySetResult(null);

			// Set to true if you do not want popup to close on background tap
			return false;
		}
	}
}
