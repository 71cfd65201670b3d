/*
 * SQLite entity for a delivery order, with computed properties for the list view and for loading
 * its items. The constructor gives a new order an Id and TruckId of -1, which the getters treat as
 * no stored order and no truck. IsLocked asks the truck repository on each read, and OrderItems
 * loads from the item repository once and caches the list.
 */
using System.Collections.Generic;
using Xamarin;
using Xamarin.Forms;



using SQLite;

using Acr.UserDialogs;

namespace BelvaVan
{
    public class Order : IHasId
    {
        private List<OrderItem> _orderitems;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Orderno { get; set; }
        public int TruckId { get; set; }
        public string TruckNo { get; set; }
        public string TruckDrop { get; set; }
        public string DropName { get; set; }
        public int LoadOrder { get; set; }
        public string CustomerName { get; set; }
        public string ShipVia { get; set; }
        public string PullNo { get; set; }

        public bool IsComplete { get; set; }

        public bool IsLocked
        {
            get
            {
                // Editable only when the truck exists and is in the LoadingMe state: truck 7
                // loading gives false, while truck 7 in any other state, or not found, gives true.
                if (TruckId < 0)
                {
                    return true;
                }

                var truck = Repository.TruckDB.GetTruck(TruckId);

                if (truck == null)
                {
                    return true;
                }
                else if (truck.TruckState == TruckStates.LoadingMe)
                {
                    return false;
                }
                else
                {
                    return true;
                }

            }

        }

        public string OrderStateIcon
        {
            get
            {
                if (IsComplete)
                {
                    // An image source name, bound by the order cell's icon.
                    return "check_box_checked_18";
                }
                else
                {
                    return "";
                }

            }
        }

        public List<OrderItem> OrderItems
        {
            get
            {
                if (Id < 0)
                {
                    return null;
                }

                if (_orderitems == null)
                {
                    // Loaded once; later changes in the item store are not seen by this instance.
                    _orderitems = Repository.OrderItemDB.GetItemsForOrderId(Id);
                }

                return _orderitems;
            }
        }
        public Order()
        {
            Id = -1;
            Orderno = "";
            TruckId = -1;
            TruckNo = "";
            TruckDrop = "";
            LoadOrder = 0;
            DropName = "";
            ShipVia = "";
            PullNo = "";
            CustomerName = "";
            IsComplete = false;

        }
    }
}
