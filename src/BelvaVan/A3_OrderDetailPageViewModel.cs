/*
 * Presents one order and its line items to a detail page through data binding. The constructor
 * keeps the given order and copies the items that Repository.OrderItemDB returns for its Id into
 * an observable collection. ReloadScreen re-reads both from the repositories and refills that same
 * collection. The display properties read the current order on each get, so a view sees new values
 * only after a change notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BelvaVan
{
    /// <summary>
    /// A3_OrderDetailPageViewModel
    /// </summary>
    public class A3_OrderDetailPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; ReloadScreen passes an empty
        /// name, which binding clients take to mean every property changed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// This can become null after ReloadScreen if the repository returns no order, so each
        /// display property checks it before reading.
        /// </summary>
        private Order _order;
        private ObservableCollection<OrderItem> _orderitems;

        /// <summary>
        /// The collection instance is created once and never replaced, so a view bound to it
        /// follows ReloadScreen's Clear and Add calls without needing a new reference.
        /// </summary>
        public ObservableCollection<OrderItem> OrderItems
        {
            get { return _orderitems; }
        }

        /// <summary>
        /// TitleString
        /// </summary>
        public string TitleString
        {
            get
            {
                if (_order == null)
                {
                    return "";
                }
                // For LoadOrder 3 this yields "Load #3"; with no order the title is empty rather
                // than a bare prefix.
                return "Load #" + System.Convert.ToString(_order.LoadOrder);
            }
        }

        /// <summary>
        /// CustomerName
        /// </summary>
        public string CustomerName
        {
            get
            {
                if (_order == null)
                {
                    return "";
                }
                return _order.CustomerName;
            }
        }

        /// <summary>
        /// DropNoStr
        /// </summary>
        public string DropNoStr
        {
            get
            {
                // Unlike the name properties, the prefixed labels keep their prefix when there is
                // no order, so this is then just "Drop #".
                string str = "Drop #";
                if (_order != null)
                {
                    str += _order.TruckDrop;
                }
                return str;
            }
        }

        /// <summary>
        /// DropName
        /// </summary>
        public string DropName
        {
            get
            {
                if (_order == null)
                {
                    return "";
                }
                return _order.DropName;
            }
        }

        /// <summary>
        /// PullNoStr
        /// </summary>
        public string PullNoStr
        {
            get
            {
                string str = "Pull #";
                if (_order != null)
                {
                    str += _order.PullNo;
                }
                return str;
            }
        }

        /// <summary>
        /// ShipViaStr
        /// </summary>
        public string ShipViaStr
        {
            get
            {
                string str = "Ship Via: ";
                if (_order != null)
                {
                    str += _order.ShipVia;
                }
                return str;
            }
        }

        /// <summary>
        /// OrderStateIcon
        /// </summary>
        public string OrderStateIcon
        {
            get
            {
                if (_order == null)
                {
                    return "";
                }
                return _order.OrderStateIcon;
            }
        }

        /// <summary>
        /// IsUnLocked
        /// </summary>
        public bool IsUnLocked
        {
            get
            {
                // With no order this reports false, the same as a locked order.
                if (_order == null)
                {
                    return false;
                }
                return !_order.IsLocked;
            }
        }

        /// <summary>
        /// A3_OrderDetailPageViewModel
        /// </summary>
        public A3_OrderDetailPageViewModel(Order ord)
        {
            _order = ord;
            _orderitems = new ObservableCollection<OrderItem>();
            // ord's Id is read at once, so ord must not be null; items are added in the order the
            // repository returns them.
            List<OrderItem> plist = Repository.OrderItemDB.GetItemsForOrderId(ord.Id);
            foreach (OrderItem i in plist)
            {
                _orderitems.Add(i);
            }
        }

        /// <summary>
        /// ReloadScreen
        /// </summary>
        public void ReloadScreen()
        {
            _order = Repository.OrderDB.GetOrder(_order.Id);
            // The list is cleared before the order check, so a missing order leaves it empty
            // instead of showing the previous items.
            _orderitems.Clear();
            if (_order != null)
            {
                List<OrderItem> plist = Repository.OrderItemDB.GetItemsForOrderId(_order.Id);
                foreach (OrderItem i in plist)
                {
                    _orderitems.Add(i);
                }
            }
            // An empty property name tells bindings that all properties may have changed, since
            // every display value depends on the reloaded order.
            OnPropertyChanged(string.Empty);
        }
    }
}
