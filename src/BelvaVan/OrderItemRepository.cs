/*
 * Keeps order lines in a local SQLite table in OrderItems.db3 and moves their changes to and from
 * the server's ordtl1 table. ParseOrderItems fills the table from a downloaded result set, linking
 * each line to a truck and order already stored through Repository.TruckDB and Repository.OrderDB,
 * so those must be loaded first. Local queries run under the lock shared with the base database.
 * The upload methods build UPDATE statements keyed on the server line number and send them one
 * item at a time through CPGlobals.CPServer.Sql. Parse and upload calls clear _lasterror on entry
 * and fill it when they fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using SQLite;
using Xamarin.Forms;

using Debug = System.Diagnostics.Debug;
using System.IO;
using System.Globalization;

namespace BelvaVan
{
    public class OrderItemRepository : BaseDatabase
    {
        /// <summary>
        /// CreateTable runs on every construction; in sqlite-net it leaves an existing table and
        /// its rows in place.
        /// </summary>
        public OrderItemRepository() : base(Path.Combine(Repository.DBLocation, "OrderItems.db3"))
        {
            CreateTable<OrderItem>();
        }

        /// <summary>
        /// Cleared at the start of each parse and upload call and set when one returns a failure
        /// code, so callers should read LastError only after a nonzero result.
        /// </summary>
        private string _lasterror = "";
        public string LastError
        {
            get { return _lasterror; }
        }

        /// <summary>
        /// Matches on the server line number, not the local Id.
        /// </summary>
        public bool Contains(int lineno)
        {
            lock (locker)
            {
                OrderItem oi = Table<OrderItem>().FirstOrDefault(x => x.Linenumber == lineno);
                if (null == oi) return false;
                else return true;
            }
        }

        public int Count()
        {
            lock (locker)
            {
                // Count<T> takes the same lock again; Monitor locks are re-entrant on the owning
                // thread, so the nesting does not block.
                return Count<OrderItem>();
            }
        }

        public void Clear()
        {
            lock (locker)
            {
                DeleteAll<OrderItem>();
                // Resetting the sqlite_sequence entry makes the next AUTOINCREMENT key start again
                // from 1 once the table is empty.
                string sql = "update sqlite_sequence set seq = 0 where name = 'OrderItem';";
                Execute(sql);
            }
        }

        public OrderItem GetOrderItem(int id)
        {
            lock (locker)
            {
                return Table<OrderItem>().FirstOrDefault(x => x.Id == id);
            }
        }

        public OrderItem FindOrderItem(int linenumber)
        {
            lock (locker)
            {
                return Table<OrderItem>().FirstOrDefault(x => x.Linenumber == linenumber);
            }
        }

        public OrderItem FindOrderItem(int orderid, string product)
        {
            lock (locker)
            {
                // Returns only the first match, so if one order holds the same product on several
                // lines the others are not found here.
                return Table<OrderItem>().FirstOrDefault(x => x.OrderId == orderid && x.Product == product);
            }
        }

        public void SaveOrderItem(OrderItem oi)
        {
            // Locks through SaveElement and inserts only when oi.Id is negative; otherwise the
            // existing row is updated.
            SaveElement<OrderItem>(oi);
        }

        public List<OrderItem> GetItemsForOrderId(int orderid)
        {
            lock (locker)
            {
                return Table<OrderItem>().Where(x => x.OrderId == orderid).ToList();
            }
        }

        public bool IsOrderComplete(int orderid)
        {
            lock (locker)
            {
                // An order with no items at all also counts as complete, because no incomplete row
                // is found.
                List<OrderItem> oitems = Table<OrderItem>().Where(x => x.OrderId == orderid && x.IsComplete == false).ToList();
                if (null == oitems || oitems.Count == 0) return true;
                return false;
            }
        }

        public void CompleteOrder(int orderid)
        {
            lock (locker)
            {
                // Holding the lock across the whole loop keeps other database calls from running
                // between the individual saves.
                List<OrderItem> oitems = Table<OrderItem>().Where(x => x.OrderId == orderid && x.IsComplete == false).ToList();
                if (null == oitems || oitems.Count == 0) return;
                foreach (OrderItem o in oitems)
                {
                    o.IsComplete = true;
                    SaveElement<OrderItem>(o);
                }
                return;
            }
        }

        /// <summary>
        /// Returns 0 on success or the negated Id of the item that failed; items sent before the
        /// failing one stay updated on the server and later ones are not sent. Local rows are not
        /// changed.
        /// </summary>
        public int UploadChangesForOrder(int orderid, DateTime shipdate)
        {
            _lasterror = "";
            string dtestr = "";
            // Dates go out as dd/MM/yy in the invariant culture; a MinValue shipdate leaves dtestr
            // empty, so a completed item then gets an empty dteshp.
            if (shipdate != DateTime.MinValue) dtestr = shipdate.ToString("dd/MM/yy", CultureInfo.InvariantCulture);

            List<OrderItem> items = GetItemsForOrderId(orderid);

            foreach (OrderItem item in items)
            {
                // line number of 0 is a new line that wasnt on servert
                if (item.Linenumber <= 0)
                {
                    // One bad line stops the whole upload at this item.
                    _lasterror = "UploadChangesForOrder: Invalid linenumber for product.";
                    return (-item.Id);
                }

                try
                {
                    string set = "";
                    // ship quantity updated on device
                    if( item.Qty != item.DownloadedShipQty )
                    {
                        // Example: Qty 12.5 against DownloadedShipQty 10 gives `shpqty`='12.5';
                        // the invariant culture keeps the decimal point whatever the device
                        // locale.
                        set = "`shpqty`='" + Convert.ToString( item.Qty, CultureInfo.InvariantCulture ) + "'";
                    }
                    // Only items completed on the device whose ship date did not come down from
                    // the server get a date, so a date already set there is not overwritten.
                    if (item.IsComplete && item.DownloadedShipDate == DateTime.MinValue)
                    {
                        if (set.Length > 0)
                            set += ",";
                        set += "`dteshp`='" + dtestr + "'";
                    }
                    // Internal notes are sent whenever they are non-empty, even if they are
                    // unchanged since the download.
                    if (!string.IsNullOrEmpty(item.InternalNotes))
                    {
                        if (set.Length > 0)
                            set += ",";
                        set += "`internalnotes`='" + Repository.SqlQuote(item.InternalNotes) + "'";
                    }

                    // An item with nothing to change sends no command.
                    if (!string.IsNullOrEmpty(set))
                    {
                        string upcmd = "UPDATE `ordtl1` SET " + set + " WHERE `linenumber`='" + item.Linenumber.ToString() + "';";
                        // Only a negative return counts as failure; a statement that updates zero
                        // rows is accepted.
                        int ret = CPGlobals.CPServer.Sql(upcmd);
                        if (ret < 0)
                        {
                            _lasterror = "UploadChangesForOrder UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
                            NorviRio.cputilities.Log(upcmd);
                            return (-item.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _lasterror = "UploadChangesForOrder UPDATE SQL command threw an exception: " + ex.Message;
                    return (-item.Id);
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 on success, -1 for a bad line number, -3 when the server does not report
        /// exactly one row changed, and -4 on an exception.
        /// </summary>
        public int SaveAndUploadNotes(OrderItem oi)
        {
            _lasterror = "";

            // The local save happens first, so the edited notes persist on the device even when
            // the check or the upload below fails.
            SaveElement<OrderItem>(oi);

            if (oi.Linenumber <= 0)
            {
                _lasterror = "SaveAndUploadNotes: Invalid linenumber.";
                return -1;
            }

            try
            {
                string cmd = "UPDATE `ordtl1` SET `notes`='" + Repository.SqlQuote(oi.Notes) + "' WHERE `linenumber`='" + oi.Linenumber.ToString() + "';";
                int ret = CPGlobals.CPServer.Sql(cmd);
                // Unlike the other uploads, this one needs exactly one row updated on the server
                // to succeed.
                if (ret != 1)
                {
                    _lasterror = "SaveAndUploadNotes UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
                    NorviRio.cputilities.Log(cmd);
                    return -3;
                }
            }
            catch (Exception ex)
            {
                _lasterror = "SaveAndUploadNotes UPDATE SQL command threw an exception: " + ex.Message;
                return -4;
            }

            return 0;
        }

        /// <summary>
        /// Sends dteshp and shpqty for every item of the order, changed or not, and returns 0 or
        /// the negated Id of the first failing item, as UploadChangesForOrder does.
        /// </summary>
        public int SaveAndUploadShipInfo(int orderid, DateTime shipdate)
        {
            _lasterror = "";

            string dtestr = "";
            if (shipdate != DateTime.MinValue) dtestr = shipdate.ToString("dd/MM/yy", CultureInfo.InvariantCulture);

            List<OrderItem> items = GetItemsForOrderId(orderid);

            foreach (OrderItem item in items)
            {
                if (item.Linenumber <= 0)
                {
                    _lasterror = "SaveAndUploadShipDate: Invalid linenumber.";
                    return (-item.Id);
                }

                try
                {
                    // With no ship date the shipped quantity is sent as 0 together with the empty
                    // date; with a date, the local Qty is sent.
                    string sq = "0";
                    if (!String.IsNullOrEmpty(dtestr))
                        sq = Convert.ToString(item.Qty, CultureInfo.InvariantCulture);
                    string cmd = "UPDATE `ordtl1` SET `dteshp`='" + dtestr + "', `shpqty`=" + sq + " WHERE `linenumber`='" + item.Linenumber.ToString() + "';";
                    int ret = CPGlobals.CPServer.Sql(cmd);
                    if (ret < 0)
                    {
                        _lasterror = "SaveAndUploadShipDate UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
                        NorviRio.cputilities.Log(cmd);
                        return -item.Id;
                    }
                }
                catch (Exception ex)
                {
                    _lasterror = "SaveAndUploadShipDate UPDATE SQL command threw an exception: " + ex.Message;
                    return -item.Id;
                }

                // An item is marked complete locally only after its own update succeeded, and this
                // happens even when an empty date was sent.
                item.IsComplete = true;
                SaveElement<OrderItem>(item);
            }

            return 0;
        }


        public List<OrderItem> GetAllOrderItems()
        {
            // GetElements builds its result with ToList, so the cast yields that list.
            List < OrderItem > items = GetElements<OrderItem>() as List<OrderItem>;
            // Sorts by product code for display.
            return items.OrderBy(x => x.Product).ToList();
        }

        /// <summary>
        /// Returns 0 on success and -1 on a null result, a missing column or any exception raised
        /// while reading rows.
        /// </summary>
        public int ParseOrderItems(NorviRio.CP_RESULT result)
        {
            int ret;
            DataColumn trkdc, dc_orderid, dc_linenumber, dc_product, dc_wantproduct, dc_curqty, dc_shpqty, dc_pltno, dc_pltnme, dc_proddesc, dc_notes, dc_internalnotes, dc_sortfield, dc_dteshp;

            NorviRio.cputilities.Log("parseorderitems - START");

            _lasterror = "";

            if (result == null)
            {
                _lasterror = "Error loading results, result is null";
                NorviRio.cputilities.Log("parseorderitems error: " + _lasterror);
                NorviRio.cputilities.Log("parseorderitems - END");
                return (-1);
            }

            // All fourteen columns are looked up before any row is read, so a missing column fails
            // the load with nothing saved.
            trkdc = result.ColumnByFieldname("trkno");
            if (null == trkdc)
            {
                _lasterror = "DownloadTrucks: trkno column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_orderid = result.ColumnByFieldname("orderno");
            if (null == dc_orderid)
            {
                _lasterror = "DownloadTrucks: orderno column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_linenumber = result.ColumnByFieldname("linenumber");
            if (null == dc_linenumber)
            {
                _lasterror = "DownloadTrucks: linenumber column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_product = result.ColumnByFieldname("product");
            if (null == dc_product)
            {
                _lasterror = "DownloadTrucks: product column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_wantproduct = result.ColumnByFieldname("wantproduct");
            if (null == dc_wantproduct)
            {
                _lasterror = "DownloadTrucks: wantproduct column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_curqty = result.ColumnByFieldname("curqty");
            if (null == dc_curqty)
            {
                _lasterror = "DownloadTrucks: curqty column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_shpqty = result.ColumnByFieldname("shpqty");
            if (null == dc_shpqty)
            {
                _lasterror = "DownloadTrucks: shpqty column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_pltno = result.ColumnByFieldname("pltno");
            if (null == dc_pltno)
            {
                _lasterror = "DownloadTrucks: pltno column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_pltnme = result.ColumnByFieldname("pltnme");
            if (null == dc_pltnme)
            {
                _lasterror = "DownloadTrucks: pltnme column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_proddesc = result.ColumnByFieldname("proddesc");
            if (null == dc_proddesc)
            {
                _lasterror = "DownloadTrucks: proddesc column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_notes = result.ColumnByFieldname("notes");
            if (null == dc_notes)
            {
                _lasterror = "DownloadTrucks: notes column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_internalnotes = result.ColumnByFieldname("internalnotes");
            if (null == dc_internalnotes)
            {
                _lasterror = "DownloadTrucks: internalnotes column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_sortfield = result.ColumnByFieldname("sortfield");
            if (null == dc_sortfield)
            {
                _lasterror = "DownloadTrucks: sortfield column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }
            dc_dteshp = result.ColumnByFieldname("dteshp");
            if (null == dc_dteshp)
            {
                _lasterror = "DownloadTrucks: dteshp column not found in the drops dataset in mob_gettrucks.";
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }

            try
            {
                foreach (DataRow dr in result.FieldValues.Rows)
                {
                    // Unboxing with (int) needs the cell to hold exactly an Int32; another type
                    // throws, ends the load with -1 and keeps the rows saved so far. The string
                    // and double casts below behave the same way, including on DBNull.
                    int linenumber = (int)dr[dc_linenumber];
                    if (linenumber > 0)
                    {
                        // Lines already stored locally are skipped, so edits made on the device
                        // survive a repeated download.
                        if (!Contains(linenumber))
                        {
                            string trknostr = (string)dr[trkdc];
                            Truck truck = Repository.TruckDB.FindTruck(trknostr);
                            string orderno = (string)dr[dc_orderid];
                            Order order = Repository.OrderDB.FindOrder(orderno);
                            // Rows whose truck or order is not yet stored locally are skipped
                            // without any error.
                            if (null != truck && null != order)
                            {
                                OrderItem oi = FindOrderItem(linenumber);
                                if (null == oi) oi = new OrderItem();
                                oi.OrderId = order.Id;
                                oi.TruckId = truck.Id;
                                oi.Linenumber = linenumber;
                                oi.Product = (string)dr[dc_product];
                                oi.WantProduct = (string)dr[dc_wantproduct];
                                // ServerQty and PrevQty both take curqty, while DownloadedShipQty
                                // keeps the downloaded shpqty so UploadChangesForOrder can tell
                                // whether Qty was changed on the device.
                                oi.ServerQty = (double)dr[dc_curqty];
                                oi.Qty = (double)dr[dc_shpqty];
                                oi.PrevQty = (double)dr[dc_curqty];
                                oi.DownloadedShipQty = (double)dr[dc_shpqty];
                                oi.Pltno = (string)dr[dc_pltno];
                                oi.Pltnme = (string)dr[dc_pltnme];
                                oi.ProdDesc = (string)dr[dc_proddesc];
                                oi.Notes = (string)dr[dc_notes];
                                oi.InternalNotes = (string)dr[dc_internalnotes];
                                oi.Sortfield = (string)dr[dc_sortfield];
                                // Example: shpqty 0 and curqty 8 on a truck with no StopLoadTime
                                // give Qty 8 while DownloadedShipQty stays 0, so a later
                                // UploadChangesForOrder sends shpqty 8.
                                if( oi.Qty == 0.0 && truck.StopLoadTime == DateTime.MinValue )
                                {
                                    // set qty to the server qty if manually unloading a load with everything on it
                                    oi.Qty = oi.ServerQty;
                                }

                                try
                                {
                                    // A DBNull or any non-DateTime value throws an
                                    // InvalidCastException, which the catch below turns into
                                    // MinValue.
                                    oi.DownloadedShipDate = (DateTime)dr[dc_dteshp];
                                }
                                catch
                                {
                                    // dteshp is empty or otherwise not a valid datetime
                                    oi.DownloadedShipDate = DateTime.MinValue;
                                }

                                // If the server has downloaded date set, then we know that it has been marked complete on the server
                                if( oi.DownloadedShipDate != DateTime.MinValue )
                                {
                                    // This only ever sets the flag, so the item stays complete
                                    // whatever the date.
                                    oi.IsComplete = true;
                                }

                                SaveOrderItem(oi);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _lasterror = "parseorderitems: Exception thrown: " + ex.Message;
                NorviRio.cputilities.Log(_lasterror);
                return (-1);
            }

            // The logged total is the table's whole row count, including rows kept from earlier
            // loads.
            ret = Count();
            NorviRio.cputilities.Log("parseorderitems - END: Loaded " + Convert.ToString(ret) + " trucks");
            return (0);
        }
    }
}
