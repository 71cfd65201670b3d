/*
 * An order line stored in SQLite under an auto-incremented key that raises change notifications
 * when the picked quantity changes, so bound views refresh both the number and its formatted text.
 * Whether the line can be edited is not stored; it is looked up from its truck's state through the
 * repository each time it is read. The constructor resets every field through Clear.
 */
using SQLite;
using System;
using System.ComponentModel;

namespace BelvaVan
{
    public class OrderItem : IHasId, INotifyPropertyChanged
    {
        private double _qty;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public int TruckId { get; set; }
        public int OrderId { get; set; }
        public int Linenumber { get; set; }
        public string Product { get; set; }
        public string WantProduct { get; set; }
        public string Pltno { get; set; }
        public string Pltnme { get; set; }
        public string ProdDesc { get; set; }
        public string Sortfield { get; set; }
        public DateTime DownloadedShipDate { get; set; }
        public double DownloadedShipQty { get; set; }
        public string Notes { get; set; }
        public string InternalNotes { get; set; }

        public double ServerQty { get; set;} //qty on order at time of download...only used for determining complete status

        public double Qty {
            get { return _qty; }
            set
            {
                // Notifications fire only on a real change; during construction _qty is already 0,
                // so Clear's Qty = 0 raises nothing.
                if (value != _qty)
                {
                    _qty = value;
                    OnPropertyChanged(nameof(Qty));
                    // QtyStr is computed from Qty and has no setter, so its listeners are told
                    // here.
                    OnPropertyChanged(nameof(QtyStr));
                }
            }
        } //qty the driver picks
        public double PrevQty { get; set; } //used in Pink Confirm

        public bool IsComplete { get; set; }

        public bool IsLocked
        {
            get
            {
                // A negative TruckId has no truck to check, so the line stays locked.
                if (TruckId < 0)
                    return true;
                // This runs a database lookup on every read of IsLocked, and a missing truck
                // counts as locked.
                Truck truck = Repository.TruckDB.GetTruck(TruckId);
                if (truck == null) return true;
                if ((truck.TruckState == TruckStates.LoadingMe) || (truck.TruckState == TruckStates.CompleteNeedsUpload))
                    return false;
                return true;
            }
        }

        public string QtyStr
        {
            get
            {
                // Convert.ToInt32 rounds half to even before formatting, so 2.5 shows as "2" and
                // 1234.6 as "1,235" with the current culture's group separator.
                return string.Format("{0:N0}", Convert.ToInt32(Qty));
            }
        }
        public OrderItem()
        {
            Clear();
        }

        public void Clear()
        {
            Id = -1;
            Linenumber = -1;
            Product = "";
            WantProduct = "";
            Pltno = "";
            Pltnme = "";
            ProdDesc = "";
            Notes = "";
            Sortfield = "";
            ServerQty = 0;
            Qty = 0;
            PrevQty = 0;
            IsComplete = false;
        }
        //just being explicit...we send the q event directly from here without having to loop back through whatever object
        //wanted to
        public void ChangeQtyAndNotify(double newvalue) 
        {
            Qty = newvalue;
            // This raises Qty a second time when the value changed, and once even when the new
            // value equals the current one, so listeners always hear about it.
            OnPropertyChanged(nameof(Qty));
        }
    }
}
