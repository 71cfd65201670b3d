/*
 * Shows a list of trucks bound to a view model and handles its taps and buttons. While the page is
 * visible it listens for messages, and each time it appears it checks the connection and reloads
 * the display groups. Tapping a truck opens its detail page, and the buttons open settings or
 * help. The download button runs a server transaction on a background thread behind a cancellable
 * loading dialog, then refreshes the list and reports any error on the main thread.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using NorviRio;
using Acr.UserDialogs;

namespace BelvaVan
{
	public partial class A1_TruckListPage : ContentPage
	{
		A1_TruckListPageViewModel _viewmodel;
		bool _navigating;

		public A1_TruckListPage()
		{
			InitializeComponent();
			_navigating = false;
			_viewmodel = new A1_TruckListPageViewModel();
			BindingContext = _viewmodel;

			truckList.ItemTemplate = new DataTemplate(typeof(A1_TruckCell));
			NavigationPage.SetHasNavigationBar(this, false);

		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			if (_viewmodel != null)
			{
				_viewmodel.CheckConnection();
				_viewmodel.StartListenForMessages();
				_viewmodel.LoadDisplayGroups();
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			if (_viewmodel != null)
			{
				_viewmodel.StopListenForMessages();
			}
		}

		private void OnTapped(Object sender, ItemTappedEventArgs e)
		{
			if (e.Item == null) return;
			if (_navigating == false)
			{
				_navigating = true;

				var truck = (Truck)e.Item;
				// Pushes only when the top page is not already a detail page, so a repeated tap
				// does not stack a second copy.
				if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != typeof(A2_TruckDetailPage))
				{
					Navigation.PushAsync(new A2_TruckDetailPage(truck));
				}
				((ListView)sender).SelectedItem = null;
				_navigating = false;
			}

		}

		void DownloadData(object sender, EventArgs e)
		{
			if (!_viewmodel.IsNetworkAvailable)
				return;

			CPGlobals.Click();

			downloadtouchup();

		}

		private async void downloadtouchup()
		{
			bool downloadresult = false;
			bool cancelled = false;
			// The cancel callback only sets a flag and does not stop the background work, so
			// cancellation is checked once the download returns.
			using (var dlg = UserDialogs.Instance.Loading("Downloading...", () => { cancelled = true; }))
			{
				dlg.Title = "Download";

				downloadresult = await Task.Run(()=>downloadtouchup2_BG());
				if ( cancelled )
				{
					UserDialogs.Instance.Alert("Cancelled", "Download");
					return;
				}
			}

		}

		bool downloadtouchup2_BG()
		{
			string errmsg = "";

			// DownloadTrucks runs only inside a started transaction, and StopTransaction is
			// reached after the try/catch whether or not the download threw.
			if (!CPGlobals.CPServer.StartTransaction("DownloadTrucks"))
			{
				errmsg = CPGlobals.CPServer.LastError;
				if (errmsg.Length == 0)
				{
					errmsg = "Error: Unknown error attempting to connect to server, unable to download.";
				}
				cputilities.Log(errmsg);
				// Runs on a Task.Run thread, so dialogs and view model updates are posted to the
				// main thread.
				Device.BeginInvokeOnMainThread(() =>
				{
					Acr.UserDialogs.UserDialogs.Instance.Alert(errmsg, "Error!");
				});
				return false;
			}

			try
			{
				var rownum = Repository.TruckDB.DownloadTrucks();
				// A negative row count marks failure, and the repository's LastError is kept for
				// the alert below.
				if (rownum < 0)
				{
					errmsg += Repository.TruckDB.LastError;
				}

			}
			catch (Exception e)
			{
				errmsg = "Download: Exception thrown: " + e.Message;
				cputilities.Log(errmsg);
			}
			CPGlobals.CPServer.StopTransaction();

			Device.BeginInvokeOnMainThread(() =>
			{
				_viewmodel.LoadDisplayGroups();
				if (errmsg.Length > 0)
				{
					Acr.UserDialogs.UserDialogs.Instance.Alert(errmsg, "Error!");
				}
			});
			// Returns true whenever the transaction started, even if the download failed, because
			// those errors are shown through the alert above.
			return true;
		}

		void GoSettings(System.Object sender, System.EventArgs e)
		{
			if (!_navigating)
			{
				_navigating = true;
				CPGlobals.Click();
				if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != typeof(SettingsPage))
				{
					Navigation.PushAsync(new SettingsPage());
				}
				_navigating = false;
			}

		}

		void GoHelp(Object sender, EventArgs e)
		{
			if (!_navigating)
			{
				_navigating = true;

				if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != typeof(A1a_AppInfoPage))
				{
					Navigation.PushAsync(new A1a_AppInfoPage());
				}
				_navigating = false;
			}
		}

		void GoProducts(object sender, System.EventArgs e)
		{
		}

		private async void uploadtouchup()
		{

		}
	}
}
