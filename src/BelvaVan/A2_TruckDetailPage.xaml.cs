/*
 * Shows one truck's orders and moves the truck through its workflow states: checking it out,
 * uploading order changes while it stays checked out, and marking it shipped. The constructor sets
 * a view model as the binding context. Each appearance reloads the truck from the local
 * repository, refreshes the view model and starts listening for messages, and OnDisappearing stops
 * that listener. Button handlers check the truck's TruckState, ask for confirmation, then show a
 * cancellable loading dialog while repository work runs on background tasks. The upload and ship
 * steps run inside a server transaction that a finally block closes. The shared _cancelTokenSrc is
 * created for each operation and cleared when it ends, and results reach the view model by
 * reloading the truck.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelvaVan
{
    public partial class A2_TruckDetailPage : ContentPage
    {
        /// <summary>
        /// Created in the constructor; OnAppearing recreates it only if it has become null.
        /// </summary>
        A2_TruckDetailPageViewModel _viewmodel = null;
        /// <summary>
        /// The truck shown by the page; it is replaced with a fresh copy from Repository.TruckDB on
        /// every appearance and after each successful state change, so later steps act on the
        /// current record.
        /// </summary>
        Truck _truck;
        /// <summary>
        /// Guards against re-entrant navigation from taps and the info button; it is set and
        /// cleared within the same synchronous handler.
        /// </summary>
        bool _navigating;
        /// <summary>
        /// One source per operation; its Cancel is wired to the loading dialog's cancel button, the
        /// long-running loops poll it, and it is set to null when the operation ends.
        /// </summary>
        private CancellationTokenSource _cancelTokenSrc;

        public A2_TruckDetailPage(Truck truck)
        {
            InitializeComponent();
            _truck = truck;
            _viewmodel = new A2_TruckDetailPageViewModel();
            BindingContext = _viewmodel;
            // The header height scales with the app's standard font size resource; a StdFontSize
            // of 14 gives a height request of 42.
            double fontHeight = Convert.ToDouble(Application.Current.Resources["StdFontSize"]);
            HeaderGrid.HeightRequest = fontHeight * 3;
            OrderListView.ItemTemplate = new DataTemplate(typeof(A2_OrderCell));
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (_truck != null)
            {
                // Reloads by Id so that edits made on other pages appear when the user returns
                // here.
                _truck = Repository.TruckDB.GetTruck(_truck.Id);
                if (_viewmodel == null) _viewmodel = new A2_TruckDetailPageViewModel();
                _viewmodel.LoadTruck(_truck);
                _viewmodel.CheckConnection();
                _viewmodel.StartListenForMessages();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (_viewmodel != null)
            {
                // Stops the listener started in OnAppearing so that the hidden page no longer
                // receives messages.
                _viewmodel.StopListenForMessages();
            }
        }

        void GoBack(object sender, EventArgs e)
        {
            CPGlobals.Click();
            // Sends the on-screen back button through the same path as the hardware back button.
            OnBackButtonPressed();
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                // Hiding the keyboard is best effort: any exception is swallowed, including the
                // NullReferenceException raised when no platform implementation is registered, so
                // navigation still happens.
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            } catch (Exception) { }

            Navigation.PopAsync();
            // Returning true tells Xamarin.Forms the back press has been handled, so the default
            // handling does not pop the page a second time.
            return true;
        }

        void OnTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null) return;
            if (!_navigating)
            {
                _navigating = true;

                Order order = (Order)e.Item;
				var pages = Navigation.NavigationStack;
				// Skips the push when an order detail page is already on top of the stack, so
				// rapid taps do not stack duplicates.
				if (pages[pages.Count - 1].GetType() != typeof(A3_OrderDetailPage))
                {
                    Navigation.PushAsync(A3_OrderDetailPage.GetOrderDetailPage(order));
                }

                //Deselect Item
                ((ListView)sender).SelectedItem = null;
                _navigating = false;
            }
        }

        void GoInfo(object sender, EventArgs e)
        {
            if (!_navigating)
            {
                _navigating = true;
                CPGlobals.Click();
                var pages = Navigation.NavigationStack;
                // Skips the push when the info page is already on top, for the same reason as
                // order taps.
                if (pages[pages.Count - 1].GetType() != typeof(A2a_TruckInfoPage))
                {
                    Navigation.PushAsync(new A2a_TruckInfoPage(_truck));
                }
                _navigating = false;
            }
        }

        public async void GoUpload(object sender, EventArgs e)
        {
            bool success = false;
            // Uploading is offered only while the truck is checked out to this user (LoadingMe);
            // in any other state the handler returns silently.
            if (_truck == null || _truck.TruckState != TruckStates.LoadingMe) return;
            // Runs the whole upload on a thread-pool task, which is why the dialogs inside it are
            // marshalled with BeginInvokeOnMainThread.
            success = await Task.Run(() => uploadChanges()).ConfigureAwait(false);
        }

        private async Task<bool> uploadChanges()
        {
            bool bret = false;

            bool result = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Do you want to upload your changes and check-in the truck without marking it as shipped?", "Just Checking", "Yes", "No");
            // Declining returns true: the flag means nothing failed, not that anything was
            // uploaded.
            if (!result) return true;

            string errstring = "";
            _cancelTokenSrc = new CancellationTokenSource();

            // Cancellation takes effect only where the loop checks IsCancellationRequested after
            // each order, so an order that is already uploading finishes first.
            var progress = Acr.UserDialogs.UserDialogs.Instance.Loading("Setting Up", _cancelTokenSrc.Cancel, null, true);
            try
            {
                string errmsg = "";
                bool bcanconnect = CPGlobals.CPServer.StartTransaction("UploadChanges");
                if (!bcanconnect)
                {
                    errmsg = CPGlobals.CPServer.LastError;
                    // Falls back to a generic message when the server reports no error text.
                    if (errmsg.Length == 0) errmsg = "Error: Unknown error attempting to connect to server, unable to upload.";
                    _cancelTokenSrc = null;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert(errmsg, "Error!", null);
                    });
                    return false;
                }

                List < Order > orders = Repository.OrderDB.GetOrdersForTruckId(_truck.Id);
                foreach (Order order in orders)
                {
                    progress.Title = "Uploading Order #" + order.Orderno;
                    // A negative result encodes the failing item's Id as its negation; for
                    // example, -37 means item 37 failed, and that item is looked up to name its
                    // product in the error text.
                    int updated = Repository.OrderItemDB.UploadChangesForOrder(order.Id, DateTime.Today);
                    if (updated < 0)
                    {
                        int id = -updated;
                        OrderItem item = Repository.OrderItemDB.GetOrderItem(id);
                        string orderitem = "";
                        if (item != null) orderitem = item.Product;
                        // Errors accumulate across orders, so one failed order does not stop the
                        // rest from uploading.
                        errstring += "UploadChanges: Unable to update Product: " + orderitem + " on order #" + order.Orderno + ":\n" + Repository.OrderItemDB.LastError;
                    }

                    if (_cancelTokenSrc.IsCancellationRequested)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Upload canceled.", "Upload", null);
                        });
                        _cancelTokenSrc = null;
                        return true;
                    }
                }

                progress.Title = "Updating Truck record.";
                bool bret1 = await Task.Run(() =>
                {
                    // Checks the truck back in without shipping it, as the confirmation text
                    // describes.
                    return Repository.TruckDB.UnlockTruck_BG(_truck);
                });
                if (bret1)
                {
                    // Reloads the truck so the view model shows its new state after the unlock.
                    _truck = Repository.TruckDB.GetTruck(_truck.Id);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _viewmodel.LoadTruck(_truck);
                    });
                }
                else
                {
                    // This assignment replaces any order errors collected above rather than
                    // appending to them.
                    errstring = Repository.TruckDB.LastError;
                }

                if (!String.IsNullOrEmpty(errstring))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert(errstring, "Error", null);
                    });
                }
            }
            finally
            {
                // The transaction is stopped and the loading dialog disposed on every path,
                // including the early returns above and an exception.
                CPGlobals.CPServer.StopTransaction();
                progress.Dispose();
            }
            _cancelTokenSrc = null;
            // Reached after the finally block on every path that did not return early.
            bret = true;

            return bret;
        }

		void GoShipIt(object sender, EventArgs e)
		{
            // The button does nothing for locked, completed trucks or for trucks being loaded by
            // someone else.
            if (_truck == null || _truck.TruckState == TruckStates.CompleteLocked || _truck.TruckState == TruckStates.LoadingOther) return;

            // CanLoad and LoadingNone both lead to checking the truck out to this user.
            if (_truck.TruckState == TruckStates.CanLoad || _truck.TruckState == TruckStates.LoadingNone)
            {
                string msg = "Do you want to check-out this truck? It will be assigned to you, and nobody else will be able to edit it.";
                startTruck(msg);
                return;
            }

            // While the truck is still loading, shipping also completes every order, so
            // finishTruck is told to update the orders; CompleteNeedsUpload trucks skip that step.
            if (_truck.TruckState == TruckStates.LoadingMe)
            {
                string msg = "Are you ready to mark this truck as shipped? Not all orders are marked as completed.\n";
                msg += "Clicking yes will complete all orders and mark the truck as shipped.\n";
                msg += "Shipped trucks can not be modified. \n";
                msg += "This operation cannot be undone.";
                finishTruck(msg, true);
                return;
            }

            if (_truck.TruckState == TruckStates.CompleteNeedsUpload)
            {
                string msg = "Are you ready to mark this truck as shipped?\n";
                msg += "Shipped trucks can not be modified.\n";
                msg += "This operation cannot be undone.";
                finishTruck(msg, false);
                return;
            }

		}

        private async Task<bool> startTruck(string msg)
        {
            bool bret = false;

            bool result = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(msg, "Just Checking", "Yes", "No");
            // As in the upload, declining returns true because nothing failed.
            if (!result) return true;
            _cancelTokenSrc = new CancellationTokenSource();

            var progress = Acr.UserDialogs.UserDialogs.Instance.Loading("Updating Truck record", _cancelTokenSrc.Cancel, null, true);

            try
            {
                bret = await Task.Run(() =>
                {
                    // Runs the check-out off the UI thread; a false result leaves its reason in
                    // TruckDB.LastError, which is shown below.
                    return Repository.TruckDB.StartTruck_BG(_truck);
                });

                if (bret)
                {
                    _truck = Repository.TruckDB.GetTruck(_truck.Id);
                    // Unlike the other methods, this refreshes the view model directly, without
                    // BeginInvokeOnMainThread.
                    _viewmodel.LoadTruck(_truck);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert(Repository.TruckDB.LastError, "Error", null);
                    });
                }
            }
            finally
            {
                progress.Dispose();
            }
            _cancelTokenSrc = null;

            return bret;
        }

        private async Task<bool> finishTruck(string msg, bool updateorders)
        {
			bool result = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(msg, "Just Checking", "Yes", "No");
			if (!result) return true;

            // The stop and ship times are stamped and saved locally before the server transaction
            // starts, so they persist even if the connection fails below.
            _truck.StopLoadTime = DateTime.Now;
            _truck.ShipDate = DateTime.Now;
            Repository.TruckDB.SaveTruck(_truck);

            bool bsuccess = false;
			bool bupdateok = false;
			_cancelTokenSrc = new CancellationTokenSource();

			var progress = Acr.UserDialogs.UserDialogs.Instance.Loading("Setting Up", _cancelTokenSrc.Cancel, null, true);
			try
			{
				string errmsg = "";
				bool bcanconnect = CPGlobals.CPServer.StartTransaction("UploadChanges");
				if (!bcanconnect)
				{
					errmsg = CPGlobals.CPServer.LastError;
					if (errmsg.Length == 0) errmsg = "Error: Unknown error attempting to connect to server, unable to download.";
					_cancelTokenSrc = null;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert(errmsg, "Error!", null);
                    });
					return false;
				}

                if (updateorders)
                {
                    progress.Title = "Updating order records.";
                    bupdateok = await Task.Run(() =>
                    {
                        // Marks every order on the truck complete on a background task.
                        return Repository.OrderDB.MarkTruckComplete_BG(_truck,true);
                    });
                }
                else
                {
                    bupdateok = true;
                }

                // A failed order update shows the error but does not return; shipping is then
                // skipped because bupdateok gates that step.
                if (!bupdateok)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert(Repository.OrderDB.LastError, "Error", null);
                    });
                }

                // Checked once, after the order updates; the message warns that the truck is
                // complete locally but has not reached the server.
                if (_cancelTokenSrc.IsCancellationRequested)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.Alert("Upload canceled. The truck has been marked as complete, but your changes have not been uploaded to the server.", "Upload Canceled", null);
                    });
                    _cancelTokenSrc = null;
                    return true;
                }

                if (bupdateok)
				{
					progress.Title = "Updating Truck record.";
                    bsuccess = await Task.Run(() =>
                    {
                        // Runs only after the order records have been updated, or immediately when
                        // no order update was requested.
                        return Repository.TruckDB.ShipTruck_BG(_truck);
                    });
					if (bsuccess)
					{
						_truck = Repository.TruckDB.GetTruck(_truck.Id);
						Device.BeginInvokeOnMainThread(() =>
                        {
                            _viewmodel.LoadTruck(_truck);
                        });
					}
					else
					{
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert(Repository.TruckDB.LastError, "Error", null);
                        });
                    }
				}
			}
			finally
			{
				CPGlobals.CPServer.StopTransaction();
				progress.Dispose();
			}
			_cancelTokenSrc = null;

			// True only when ShipTruck_BG succeeded; a declined confirmation returns true and a
			// failed connection returns false.
			return bsuccess;
		}
    }
}
