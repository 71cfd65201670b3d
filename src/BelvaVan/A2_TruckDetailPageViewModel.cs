/*
 * Backs a detail page for one truck: LoadTruck fills OrderList from the repository and exposes the
 * truck's name, icon, notes, colour and action flags as read-only properties. Until LoadTruck
 * runs, each of those properties returns a neutral default. CanShip and CanUpload combine the
 * truck's state with network availability. Availability is refreshed by CheckConnection, or by
 * ConnectionChange messages while listening, and each change to it re-raises both flags so bound
 * controls re-evaluate them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using NorviRio;
using Xamarin.Forms;

namespace BelvaVan
{
    public class A2_TruckDetailPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// True while subscribed, so Start never subscribes twice and Stop only unsubscribes an
        /// existing subscription.
        /// </summary>
        private bool _listening;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private Truck _truck;
        /// <summary>
        /// Same instance for the page's lifetime, because LoadTruck clears and refills it.
        /// </summary>
        private ObservableCollection<Order> _orderlist;
        public ObservableCollection<Order> OrderList => _orderlist;

        public string TruckName
        {
            get
            {
                if (_truck == null) { return ""; }
                return _truck.TruckName;
            }
        }
        public string ShipItIcon
        {
            get
            {
                // Without a truck, the icon comes from the application resource
                // "NotStartedIconWhite".
                if (_truck == null) { return (string)Application.Current.Resources["NotStartedIconWhite"]; }
                return _truck.TruckStateIconWhite;
            }
        }

        private bool _networkavailable;
        public bool IsNetworkAvailable
        {
            get { return _networkavailable; }
            private set
            {
                // Only a real change raises the dependent flags, and the callers raise the
                // IsNetworkAvailable event themselves.
                if (value != _networkavailable)
                {
                    _networkavailable = value;
                    OnPropertyChanged(nameof(CanShip));
                    OnPropertyChanged(nameof(CanUpload));
                }
            }
        }
        /// <summary>
        /// True only with a truck, an available network and state LoadingMe or CompleteNeedsUpload.
        /// For example, a reachable server with state CompleteLocked gives false.
        /// </summary>
        public bool CanUpload
        {
            get
            {
                if (_truck == null)
                {
                    return false;
                }
                if (IsNetworkAvailable == true)
                {
                    if (_truck.TruckState == TruckStates.LoadingMe || _truck.TruckState == TruckStates.CompleteNeedsUpload)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Unlike CanUpload, this names the blocking states: with the network available, any state
        /// other than LoadingOther or CompleteLocked allows shipping.
        /// </summary>
        public bool CanShip
        {
            get
            {
                if (_truck == null) { return false; }
                if (IsNetworkAvailable == false || _truck.TruckState == TruckStates.LoadingOther || _truck.TruckState == TruckStates.CompleteLocked)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Hidden when there is no truck or when LoadNotes is null or empty.
        /// </summary>
        public bool ShowLoadNotes
        {
            get
            {
                if (_truck == null)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(LoadNotes))
                {
                    return false;
                }
                return true;
            }
        }
        public string LoadNotes
        {
            get
            {
                if (_truck == null) { return ""; }
                return _truck.LoadNotes;
            }
        }
        public Color BGColor
        {
            get
            {
                if (_truck == null) { return Color.Default; }
                return _truck.BGColor;
            }
        }


        public A2_TruckDetailPageViewModel()
        {
            _orderlist = new ObservableCollection<Order>();
        }

        /// <summary>
        /// The truck must not be null, because its Id is read to fetch the orders. Orders are added
        /// one by one into the existing collection, and then a change for every property is raised
        /// so all truck-derived values refresh.
        /// </summary>
        public void LoadTruck(Truck truck)
        {
            _orderlist.Clear();
            _truck = truck;
            var orders = Repository.OrderDB.GetOrdersForTruckId(truck.Id);
            foreach (var order in orders)
            {
                _orderlist.Add(order);
            }
            OnPropertyChanged(string.Empty);
        }

        public void CheckConnection()
        {
            if (CPGlobals.CPServer.CanConnect() == CommStatus.ok)
            {
                IsNetworkAvailable = true;
            }
            else
            {
                IsNetworkAvailable = false;
            }
            // All three are raised even when availability did not change, so the page always
            // re-reads them after a check.
            OnPropertyChanged(nameof(IsNetworkAvailable));
            OnPropertyChanged(nameof(CanShip));
            OnPropertyChanged(nameof(CanUpload));
        }

        public void StartListenForMessages()
        {
            if (_listening == false)
            {
                _listening = true;
                MessagingCenter.Subscribe<NorviRio.ConnectionMessage, bool>(this, "ConnectionChange", (msg, isconnected) =>
                {
                    // A connected message is confirmed by probing the server, while a disconnected
                    // one sets false without probing.
                    if (isconnected)
                    {
                        if (CPGlobals.CPServer.CanConnect() == CommStatus.ok)
                        {
                            IsNetworkAvailable = true;
                        }
                        else
                        {
                            IsNetworkAvailable = false;
                        }
                    }
                    else
                    {
                        IsNetworkAvailable = false;
                    }
                    // Events are posted to the main thread so that bound views update there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(IsNetworkAvailable));
                        OnPropertyChanged(nameof(CanShip));
                        OnPropertyChanged(nameof(CanUpload));
                    });
                });
            }
        }

        public void StopListenForMessages()
        {
            if (_listening == true)
            {
                MessagingCenter.Unsubscribe<NorviRio.ConnectionMessage, bool>(this, "ConnectionChange");
                _listening = false;
            }
        }


    }



}
