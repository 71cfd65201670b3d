/*
 * Keeps the device's local SQLite table of orders, each tied to a truck by TruckId. ParseOrders
 * rebuilds that table from the drops result of the truck download and links each row to a truck
 * that TruckRepository has already stored, so trucks must be parsed first. Completion flows from
 * MarkTruckComplete_BG to UpdateShipdateOnOrder_BG. That method marks each order complete locally,
 * can then send the ship date to the server's orders table, and passes item updates to the order
 * item repository. Failures come back as false or a negative code, with the message in LastError.
 */
using Xamarin.Essentials;
using SQLite;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace BelvaVan
{
	public class OrderChangedEventArgs : EventArgs
	{
		public double ItemCount = 0;
		public double OrderTotal = 0.0;
	}

	public class OrderRepository : BaseDatabase
	{
		public event EventHandler<OrderChangedEventArgs> OrderChanged;

		private String _lasterror = "";
		public String LastError
		{
			get
			{
				return _lasterror;
			}
		}

		/// <summary>
		/// Orders.db3 sits under Repository.DBLocation, which must be set before the first
		/// construction because Path.Combine throws on a null path.
		/// </summary>
		public OrderRepository() : base(Path.Combine(Repository.DBLocation, "Orders.db3"))
		{
			CreateTable<Order>();
		}

		public bool Contains(string orderno)
		{
			lock (locker)
			{
				var o = Table<Order>().FirstOrDefault(x => x.Orderno == orderno);
				if (o == null)
					return false;
				return true;
			}
		}

		public Order GetOrder(int ordid)
		{
			lock (locker)
			{
				return Table<Order>().FirstOrDefault(x => x.Id == ordid);
			}
		}

		public Order FindOrder(string orderno)
		{
			lock (locker)
			{
				return Table<Order>().FirstOrDefault(x => x.Orderno == orderno);
			}
		}

		public List<Order> GetOrdersForTruckId(int truckid)
		{
			lock (locker)
			{
				return Table<Order>().Where(i => i.TruckId == truckid).ToList();
			}
		}

		public List<Order> GetAllOrders()
		{
			return GetElements<Order>().ToList();
		}

		public int Count()
		{
			lock (locker)
			{
				return GetElements<Order>().ToList().Count;
			}
		}

		public void Clear()
		{
			DeleteAll<Order>();
		}

		/// <summary>
		/// Deletes the truck's orders one by one while holding locker. GetOrdersForTruckId takes
		/// the same lock again on the same thread, and Monitor locks are re-entrant, so that nested
		/// lock does not block.
		/// </summary>
		public void ClearTruck(int truckid)
		{
			lock (locker)
			{
				var oldorders = GetOrdersForTruckId(truckid);
				foreach (Order o in oldorders)
				{
					DeleteElement<Order>(o.Id);
				}
			}
		}

		public  void SaveOrder(Order order)
		{
			SaveElement(order);
		}

		/// <summary>
		/// Returns true when no order on the truck has IsComplete false, which includes a truck
		/// with no orders at all. TruckRepository.SetTruckDone uses this result to move a truck
		/// between its loading and complete states.
		/// </summary>
		public bool IsTruckComplete(int trkid)
		{
			lock (locker)
			{
				var trk = Table<Order>().Where(i => i.TruckId == trkid && i.IsComplete == false).ToList();
				if (trk == null)
					return true;
				if (trk.Count == 0)
					return true;
				return false;
			}

		}

		/// <summary>
		/// Returns 0 on success, or -1 with LastError set. A null result fails before anything is
		/// deleted. Past that check, all orders and all order items are cleared before the columns
		/// are checked, so a missing column or a bad row leaves the tables empty or partly filled.
		/// </summary>
		public int ParseOrders(NorviRio.CP_RESULT result)
		{
			NorviRio.cputilities.Log("parseorders - START");
			_lasterror = "";

			if (result == null)
			{
				_lasterror = "Error loading results, result is null";
				NorviRio.cputilities.Log("parseorders error: " + _lasterror);
				NorviRio.cputilities.Log("parseorders - END");
				return -1;
			}

			DeleteAll<Order>();
			Repository.OrderItemDB.Clear();

			int ordercount;
			System.Data.DataColumn colTrkno = result.ColumnByFieldname("trkno");
			System.Data.DataColumn colOrderno = result.ColumnByFieldname("orderno");
			System.Data.DataColumn colTrkDrop = result.ColumnByFieldname("trkdrop");
			System.Data.DataColumn colDropName = result.ColumnByFieldname("dropname");
			System.Data.DataColumn colLoadOrder = result.ColumnByFieldname("loadorder");
			System.Data.DataColumn colCusName = result.ColumnByFieldname("cusnme");
			System.Data.DataColumn colShipVia = result.ColumnByFieldname("shipvia");
			System.Data.DataColumn colPullNo = result.ColumnByFieldname("pullno");
			


			if (colTrkno == null)
			{
				_lasterror = "DownloadTrucks: trkno column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colOrderno == null)
			{
				_lasterror =
					"DownloadTrucks: orderno column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colTrkDrop == null)
			{
				_lasterror =
					"DownloadTrucks: trkdrop column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colLoadOrder == null)
			{
				_lasterror =
					"DownloadTrucks: loadorder column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colDropName == null)
			{
				_lasterror = "DownloadTrucks: dropname column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colShipVia == null)
			{
				_lasterror = "DownloadTrucks: shipvia column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colCusName == null)
			{
				_lasterror = "DownloadTrucks: cusnme column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colPullNo == null)
			{
				_lasterror = "DownloadTrucks: pullno column not found in the drops dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
	

			try
			{
				// A repeated order number keeps only its first row, and a row whose truck number
				// matches no stored truck is dropped without error. The casts need exact types:
				// loadorder must hold a boxed int and the text columns strings. Any other value
				// throws, and the catch below returns -1 while keeping the orders saved so far.
				foreach (System.Data.DataRow dr in result.FieldValues.Rows)
				{
					string orderno = (string)dr[colOrderno];
					if (!Contains(orderno))
					{

						string trkno = (string)dr[colTrkno];
						Truck parenttruck = Repository.TruckDB.FindTruck(trkno);
						if (parenttruck != null)
						{

							Order order = new Order();
							order.Orderno = orderno;
							order.TruckId = parenttruck.Id;
							order.TruckNo = trkno;
							order.TruckDrop = (string)dr[colTrkDrop];
							order.LoadOrder = (int)(dr[colLoadOrder]);
							order.DropName = (string)dr[colDropName];
							order.ShipVia = (string)dr[colShipVia];
							order.CustomerName = (string)dr[colCusName];
							order.PullNo = (string)dr[colPullNo];
		
							SaveElement(order);

						}
					}
				}
			}
			catch (Exception e)
			{
				_lasterror = "ParseOrders: Exception thrown: " + e.Message;
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}

			ordercount = Count();
			NorviRio.cputilities.Log("parseorders - END: Loaded " + System.Convert.ToString(ordercount) + " orders");
			return 0;
		}

		/// <summary>
		/// Uses the truck's ShipDate for every order and stops at the first order that fails.
		/// Orders handled before that one stay marked complete and, when uploadit is true, stay
		/// uploaded. A null truck or a negative Id fails before any order is touched.
		/// </summary>
		public bool MarkTruckComplete_BG(Truck trk, bool uploadit)
		{
			_lasterror = "";
			if ((trk == null) || (trk.Id < 0))
			{
				_lasterror = "Invalid truck passed to MarkTruckComplete.";
				return false;
			}

			List<Order> orders = GetOrdersForTruckId(trk.Id);

			foreach (Order ord in orders)
			{
				bool r = UpdateShipdateOnOrder_BG(ord, trk.ShipDate, uploadit);
				if (!r)
				{
					return false;
				}
			}
			return true;

		}

		/// <summary>
		/// Completion is saved locally before any upload and is not undone if the upload fails.
		/// With uploadit false, the method returns true right after that save.
		/// </summary>
		public bool UpdateShipdateOnOrder_BG(Order order, DateTime shipdate, bool uploadit)
		{
			if (order.IsComplete == false)
			{
				order.IsComplete = true;
				SaveOrder(order);
			}
			if (!uploadit)
				return true;


			int r = uploadorderheader(order, shipdate);
			if (r< 0)
			{
				// uploadorderheader clears LastError on entry and copies the server's message on
				// failure, and that message may be empty, so a fallback text is supplied here.
				if (String.IsNullOrEmpty(_lasterror))
					_lasterror = "UpdateShipdateOnOrder: Unknown error returned from updateorderheader for order #" +
						order.Orderno;
				return false;

			}

			// A failed item comes back as its negated id, e.g. -42 means item 42, which is looked
			// up only to put its product in the message.
			int ir = Repository.OrderItemDB.SaveAndUploadShipInfo(order.Id, shipdate);
			if (ir < 0)
			{
				int brokenid = -ir;
				OrderItem item = Repository.OrderItemDB.GetOrderItem(brokenid);
				String productstr = "";
				if (item != null)
					productstr = item.Product;
				_lasterror = "UpdateShipdateOnOrder: Unable to update Product: " + productstr + " on order #" +
					order.Orderno + ":\n" + Repository.OrderItemDB.LastError;
			}

			// LastError was cleared by the successful header upload, so it is empty here only when
			// the item uploads also succeeded.
			if (String.IsNullOrEmpty(_lasterror))
				return true;
			return false;
		}

		/// <summary>
		/// Returns 1 when the server's Sql call gives a non-negative result, and -3 otherwise with
		/// the server's LastError copied.
		/// </summary>
		private int uploadorderheader(Order order, DateTime shipdate)
		{
			int retval = -1;
			_lasterror = "";
			String strShipDate = "";
			if (shipdate != DateTime.MinValue)
			{
				// The server receives day/month/two-digit year with slashes in every culture, e.g.
				// 5 March 2024 becomes 05/03/24; a MinValue date is sent as an empty string.
				strShipDate = shipdate.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
			}

			String sql =
				"UPDATE `orders` SET `dteshp`='" + strShipDate + "' WHERE `orderno`='" +
				Repository.SqlQuote(order.Orderno) + "'";

			int result = CPGlobals.CPServer.Sql(sql);

			if (result < 0)
			{
				retval = -3;
				_lasterror = CPGlobals.CPServer.LastError;
			}
			else
			{
				retval = 1;
			}

			return retval;
		}

	}
}
