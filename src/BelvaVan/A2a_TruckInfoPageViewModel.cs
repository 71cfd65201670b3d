/*
 * Backs an info page that shows one truck's fields as label/value rows and either saves or reverts
 * edits to that truck. The constructor keeps the given truck as the edited object and stores the
 * result of MakeACopy as a snapshot of its starting values. CancelChanges writes that snapshot
 * back to the repository, and SaveAnyChanges saves and uploads the edited truck.
 */
using System.Collections.Generic;
using System.ComponentModel;


namespace BelvaVan
{
    public class A2a_TruckInfoPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Never null after construction, because a null argument is replaced by a blank Truck, so
        /// PropertyList can read it without a check.
        /// </summary>
        private Truck _truck;
        public Truck TheTruck => _truck;
        public Truck _originalValues;

        /// <summary>
        /// The rows of the info list: a label and the truck's display value for each.
        /// </summary>
        public List<CodeNamePair> PropertyList
        {
            get
            {
                // A new list is built on each read, so the rows show the truck's current values;
                // Code holds the label and DisplayName the value.
                var list = new List<CodeNamePair>();
                void add(string label, string value) => list.Add(new CodeNamePair { Code = label, DisplayName = value });
                add("Truck #", _truck.TruckNo);
                add("Name", _truck.TruckName);
                add("Bay", _truck.BayStr);
                add("Scheduled", _truck.SchedDateStr);
                add("Shipped", _truck.ShipDateStr);
                add("Arrival Date", _truck.ArriveDateStr);
                add("Arrival Time", _truck.ArriveTimeStr);
                add("Truck Co.", _truck.TruckCo);
                add("Driver", _truck.Driver);
                add("Instructions", _truck.Instructions);
                add("Loader", _truck.Loader);
                add("Load Start", _truck.StartLoadTimeStr);
                add("Load Stop", _truck.StopLoadTimeStr);
                add("Load Notes", _truck.LoadNotes);
                return list;
            }
        }

        public A2a_TruckInfoPageViewModel(Truck truck)
        {
            if (truck == null)
            {
                _truck = new Truck();
                _originalValues = new Truck();
            }
            else
            {
                _truck = truck;
                _originalValues = _truck.MakeACopy();
            }
        }

        public void CancelChanges()
        {
            // The snapshot takes the edited truck's Id so that the save writes to that truck's
            // record.
            _originalValues.Id = _truck.Id;
            Repository.TruckDB.SaveTruck(_originalValues);
        }
        public void SaveAnyChanges()
        {
            // Only Bay, ArriveDate and ArriveTime are compared. Edits to any other field are saved
            // only if UnsavedChanges is set, and with nothing changed no call is made.
            if (_truck.Bay != _originalValues.Bay ||
                _truck.ArriveDate != _originalValues.ArriveDate ||
                _truck.ArriveTime != _originalValues.ArriveTime ||
                _truck.UnsavedChanges)
            {
                Repository.TruckDB.SaveAndUploadUnmanagedData(_truck);
            }
        }


    }
}
