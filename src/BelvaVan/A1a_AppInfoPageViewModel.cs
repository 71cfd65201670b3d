/*
 * Builds a fixed list of six sample trucks, each paired with a LoadNotes text that explains how
 * that kind of truck is shown, and exposes the list through DemoTrucks for binding. All data is
 * set in the constructor. Schedule dates are computed from the device's current date, so the
 * samples fall yesterday, today or tomorrow relative to when the view model is created. Two of the
 * samples take their loader from the current settings username.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Essentials;

using Plugin.DeviceInfo;

using Acr.UserDialogs;

using BelvaVan;

namespace BelvaVan
{
    public class A1a_AppInfoPageViewModel
    {
        #region Properties

        /// <summary>
        /// Filled once by the constructor; the read-only property hands out this same collection,
        /// so bound lists see any later Add or Remove.
        /// </summary>
        private ObservableCollection<Truck> _demoTrucks;
        public ObservableCollection<Truck> DemoTrucks { get { return _demoTrucks; } }

        #endregion

        #region Constructor

        public A1a_AppInfoPageViewModel()
        {
            // DateTime.Today is the local date at midnight, so the three dates are whole days
            // apart.
            var dateToday = DateTime.Today;
            var dateYesterday = dateToday.AddDays(-1);
            var dateTomorrow = dateToday.AddDays(1);
            _demoTrucks = new ObservableCollection<Truck>();
         
            // Scheduled yesterday and still NotStarted, matching the delayed case its note
            // describes.
            var truck = new Truck();
            truck.TruckNo = "10001";
            truck.TruckName = "Delayed truck";
            truck.Bay = "1";
            truck.SchedDate = dateYesterday;
            truck.TruckState = TruckStates.NotStarted;
            truck.LoadNotes = "Red trucks were scheduled before today but have not been marked as shipped.";
            _demoTrucks.Add(truck);

            truck = new Truck();
            truck.TruckNo = "10002";
            truck.TruckName = "Another truck";
            truck.Loader = "BobLoader";
            truck.Bay = "2";
            truck.SchedDate = dateToday;
            truck.TruckState = TruckStates.LoadingOther;
            truck.LoadNotes = "Orange trucks are currently checked out by someone else.";
            _demoTrucks.Add(truck);

            // The username is read once here, so this truck and the next count as loaded by
            // whoever is signed in at construction.
            truck = new Truck();
            truck.TruckNo = "10003";
            truck.TruckName = "My truck";
            truck.Loader = CPGlobals.Settings.Username;
            truck.Bay = "3";
            truck.SchedDate = dateToday;
            truck.TruckState = TruckStates.LoadingMe;
            truck.LoadNotes = "Yellow trucks have been checked out by you. The icon indicates the truck is not finished.";
            _demoTrucks.Add(truck);

            truck = new Truck();
            truck.TruckNo = "10004";
            truck.TruckName = "Finished Truck";
            truck.Loader = CPGlobals.Settings.Username;
            truck.Bay = "4";
            truck.SchedDate = dateToday;
            truck.TruckState = TruckStates.CompleteNeedsUpload;
            truck.LoadNotes = "This icon indicates the truck is finished loading, but has not yet been marked as shipped.";
            _demoTrucks.Add(truck);

            // Loader and bay are set to empty strings, and ShipDate equals the schedule date.
            truck = new Truck();
            truck.TruckNo = "10005";
            truck.TruckName = "Shipped Truck";
            truck.Loader = "";
            truck.Bay = "";
            truck.SchedDate = dateToday;
            truck.ShipDate = dateToday;
            truck.TruckState = TruckStates.CompleteLocked;
            truck.LoadNotes = "Green trucks have been marked as shipped. You will only see these until you re-download data.";
            _demoTrucks.Add(truck);

            // Only number, name, schedule date and note are set, so the state, loader and bay keep
            // whatever Truck starts with.
            truck = new Truck();
            truck.TruckNo = "10005";
            truck.TruckName = "Tomorrows truck";
            truck.SchedDate = dateTomorrow;
            truck.LoadNotes = "All other trucks, including those that are scheduled but are not yet started, will be painted in white.";
            _demoTrucks.Add(truck);
        }

        #endregion
    } // class A1a_AppInfoPageViewModel
}
