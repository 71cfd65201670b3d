		/*
		 * Shows the line items of one order, reusing a single page instance that
		 * GetOrderDetailPage re-points at each order it is given. Each setup creates a fresh view
		 * model as the binding context. Complete-all passes the order id to the item store and
		 * reloads the view model. Leaving sets the order's completion flag from the items, saves
		 * the order, updates its truck and pops the page.
		 */
		using System;
using Xamarin.Forms;


namespace BelvaVan {
	public partial class A3_OrderDetailPage : ContentPage {
		private Order _order;
		private A3_OrderDetailPageViewModel _viewmodel;
		private bool _navigating;
		/// <summary>
		/// Shared instance: every caller gets the same page, whose order and view model are
		/// replaced on each request.
		/// </summary>
		private static A3_OrderDetailPage _self;
		public static A3_OrderDetailPage GetOrderDetailPage(Order ord) {
			if (_self == null) {
				_self = new A3_OrderDetailPage();
			}
			if (_self != null) {
				_self.SetupForOrder(ord);
			}
			return _self;
		}
		private A3_OrderDetailPage() {
			InitializeComponent();
			_order = null;
			A3_EnterQtyPopupDialog.SetNavigation(Navigation);
		}
		private void SetupForOrder(Order ord) {
			_order = ord;
			_viewmodel = new A3_OrderDetailPageViewModel(ord);
			BindingContext = _viewmodel;
			OrderItemListView.ItemTemplate = new DataTemplate(typeof(A3_ProductCell));
			NavigationPage.SetHasNavigationBar(this, false);
		}
		protected override void OnAppearing() {
			base.OnAppearing();
		}
		private void OnTapped(object sender, ItemTappedEventArgs e) {
			OrderItemListView.SelectedItem = null;
		}
		private void GoCompleteAll(object sender, EventArgs e) {
			CPGlobals.Click();
			// Skips the work if a previous call is still inside it.
			if (!_navigating) {
				_navigating = true;
				Repository.OrderItemDB.CompleteOrder(_order.Id);
				_viewmodel.ReloadScreen();
				_navigating = false;
			}
		}
		private void GoBack(object sender, EventArgs e) {
			CPGlobals.Click();
			OnBackButtonPressed();
		}
		protected override bool OnBackButtonPressed() {
			try {
				// A failure to hide the keyboard is ignored, so leaving still saves.
				DependencyService.Get<IKeyboardHelper>().HideKeyboard();
			} catch(Exception) {
			}
			// The completion flag is recomputed from the items on every exit, so it can go back to
			// false.
			if (Repository.OrderItemDB.IsOrderComplete(_order.Id)) {
				_order.IsComplete = true;
			} else {
				_order.IsComplete = false;
			}
			Repository.OrderDB.SaveOrder(_order);
			Repository.TruckDB.SetTruckDone(_order.TruckId);
			Navigation.PopAsync();
			// Returning true marks the back press as handled, so the page is popped only by
			// PopAsync above.
			return true;
		}
		private void OnOKButtonPressed(object sender, EventArgs e) {
		}
		private void OnCancelButtonPressed(object sender, EventArgs e) {
		}
	}
}
