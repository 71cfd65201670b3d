/*
 * Backs a truck list page by reading every truck from the repository, splitting the trucks into
 * date-headed groups and tracking whether the server can be reached. LoadDisplayGroups rebuilds
 * DisplayGroups in place and then raises a change for every property. Connection state is set
 * either by CheckConnection or by ConnectionChange messages received between
 * StartListenForMessages and StopListenForMessages. Both paths raise IsNetworkAvailable
 * themselves, because its setter only stores the value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Xamarin.Forms;
using NorviRio;

namespace BelvaVan
{
    public class A1_TruckListPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// True while subscribed to ConnectionChange, so Start never subscribes twice and Stop only
        /// unsubscribes an existing subscription.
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
        /// <summary>
        /// Created once in the constructor and afterwards only cleared and refilled, so a bound
        /// view keeps the same collection instance.
        /// </summary>
        private ObservableCollection<DisplayGroup> _displayGroups;
        public ObservableCollection<DisplayGroup> DisplayGroups => _displayGroups;
        private bool _networkavailable;
        public bool IsNetworkAvailable
        {
            get { return _networkavailable; }
            private set
            {
                if (value != _networkavailable)
                {
                    _networkavailable = value;
                }
            }
        }

        public A1_TruckListPageViewModel()
        {
            _displayGroups = new ObservableCollection<DisplayGroup>();
        }
        ~A1_TruckListPageViewModel()
        {
            StopListenForMessages();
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
            // Raised every time, whether or not the value changed.
            OnPropertyChanged(nameof(IsNetworkAvailable));
        }

        public void LoadDisplayGroups()
        {
            _displayGroups.Clear();

            var trucks = Repository.TruckDB.GetAllTrucks();
            // With no trucks the list shows one "No Data" group holding a placeholder truck named
            // "none" instead of an empty list.
            if (trucks.Count == 0)
            {
                DisplayGroup dgroup = new DisplayGroup("No Data");
                Truck nodata = new Truck();
                nodata.TruckName = "none";
                dgroup.Add(nodata);
                _displayGroups.Add(dgroup);
                // An empty property name tells listeners that every property may have changed.
                OnPropertyChanged(string.Empty);
                return;
            }

            Truck one = trucks[0];
            DateTime curdate = one.SchedDate;
            string groupname = curdate.ToString("dddd, MMMM dd");
            DisplayGroup group = new DisplayGroup(groupname);

            // A new group starts whenever a truck's SchedDate differs from the previous truck's,
            // so grouping follows the order GetAllTrucks returns. For example, dates Mon, Mon, Tue
            // yield a group of two and a group of one. The full DateTime is compared, so two
            // trucks on one day with different times fall into separate groups that have the same
            // header.
            foreach (var truck in trucks)
            {
                if (truck.SchedDate != curdate)
                {
                    _displayGroups.Add(group);
                    curdate = truck.SchedDate;
                    var namestr = curdate.ToString("dddd, MMMM dd");
                    group = new DisplayGroup(namestr);
                }
                group.Add(truck);
            }
            // The last group is never added inside the loop, so it is added here.
            _displayGroups.Add(group);
            OnPropertyChanged(string.Empty);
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
                    // Change events are posted to the main thread so that bound views update
                    // there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(IsNetworkAvailable));
                        OnPropertyChanged("IsUploadAvailable");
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
