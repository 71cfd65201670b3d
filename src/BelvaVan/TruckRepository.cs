/*
 * Keeps the local SQLite table of trucks and moves each truck through its loading states while
 * mirroring changes to the server's truckm table. DownloadTrucks drives a full refresh: it runs
 * the mob_gettrucks report and parses its trucks, drops and orderitems tables in that order,
 * because orders are linked to trucks already stored. StartTruck_BG, UnlockTruck_BG and
 * ShipTruck_BG each send one UPDATE and change TruckState locally only when the server accepts it.
 * SaveAndUploadUnmanagedData instead saves locally first and flags the truck when its upload
 * fails. Failures return false or a negative code, with the message in LastError.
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
	public class TruckRepository : BaseDatabase
	{

		private String _lasterror = "";
		public String LastError
		{
			get
			{
				return _lasterror;
			}
		}

		/// <summary>
		/// Trucks.db3 sits under Repository.DBLocation, which must be set before Repository.TruckDB
		/// is first read because Path.Combine throws on a null path.
		/// </summary>
		public TruckRepository() : base(Path.Combine(Repository.DBLocation, "Trucks.db3"))
		{
			CreateTable<Truck>();
 
		}

		public Truck GetTruck(int truckId)
		{
			return GetElement<Truck>(truckId);
		}

		public Truck FindTruck(string trkno)
		{
			lock (locker)
			{
				return Table<Truck>().FirstOrDefault(x => x.TruckNo == trkno);
			}
		}

		public bool Contains(string trkno)
		{
			lock (locker)
			{
				var o = Table<Truck>().FirstOrDefault(x => x.TruckNo == trkno);
				if (o == null)
					return false;
				return true;
			}
		}

		public int Count()
		{
			return GetElements<Truck>().ToList().Count;
		}

		public void Clear()
		{
			DeleteAll<Truck>();
		}

		public void SaveTruck(Truck t)
		{
			SaveElement(t);
		} 

		/// <summary>
		/// The cast to IEnumerable makes the orderby run as LINQ to Objects, so every truck is read
		/// and then sorted in memory by SchedDate, earliest first. Trucks whose scheduled date
		/// failed to parse hold MinValue and therefore sort to the front.
		/// </summary>
		public List<Truck> GetAllTrucks()
		{
			lock (locker)
			{
				var combined = from i in (IEnumerable<Truck>)Table<Truck>()
							  orderby (i.SchedDate)
							  select i;

				return combined.ToList();
			}
		}

		/// <summary>
		/// Pushes the arrival date, arrival time and bay of one truck to the server; a null truck
		/// or a negative Id does nothing. The truck is saved locally before the upload.
		/// UnsavedChanges records that the local copy is ahead of the server: it is set and saved
		/// again when the UPDATE returns anything other than 1 or throws, and it is cleared only
		/// after a later successful upload.
		/// </summary>
		public  void SaveAndUploadUnmanagedData(Truck truck)
		{
			if (truck == null)
				return;
			if (truck.Id < 0)
				return;



			SaveElement(truck);
			try
			{
				_lasterror = "";
				String sql =
				   "UPDATE `truckm` SET `arrdate`='" + Repository.SqlQuote(truck.ArriveDateSql) + "',`arrtime`='" +
				   Repository.SqlQuote(truck.ArriveTimeStr) + "',`bay`='" + Repository.SqlQuote(truck.Bay) + "' " +
				   "WHERE `trkno`='" + Repository.SqlQuote(truck.TruckNo) + "';";
				int result = CPGlobals.CPServer.Sql(sql);

				if (result != 1)
				{

					_lasterror = "SaveAndUploadUnmanagedData UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
					NorviRio.cputilities.Log(sql);

					truck.UnsavedChanges = true;
					SaveElement(truck);
					return;
				}
			}
			catch (Exception e)
			{
				_lasterror = "SaveAndUploadUnmanagedData UPDATE SQL command threw an exception: " + e.Message;
				truck.UnsavedChanges = true;
				SaveElement(truck);
				return;
			}

			if (truck.UnsavedChanges == true)
			{
				truck.UnsavedChanges = false;
				SaveElement(truck);
			}
		}

		/// <summary>
		/// Keeps TruckState in step with the orders. A truck in LoadingMe becomes
		/// CompleteNeedsUpload once none of its orders is incomplete, and it moves back to
		/// LoadingMe if an order becomes incomplete again. A missing truck, or one in any other
		/// state, is left as it is.
		/// </summary>
		public void SetTruckDone(int trkid)
		{
			Truck trk = GetTruck(trkid);
			if (trk != null)
			{
				bool ordersdone = Repository.OrderDB.IsTruckComplete(trkid);
				if (trk.TruckState == TruckStates.LoadingMe)
				{
					if (ordersdone)
					{
						trk.IsComplete = true;
						trk.TruckState = TruckStates.CompleteNeedsUpload;
						SaveElement(trk);
					}
				}
				else if (trk.TruckState == TruckStates.CompleteNeedsUpload)
				{
					if (!ordersdone)
					{
						trk.IsComplete = false;
						trk.TruckState = TruckStates.LoadingMe;
						SaveElement(trk);
					}
				}

			}

		}

		/// <summary>
		/// Claims the truck for the current user on the server. It reads loader and loaderstart
		/// first and refuses when a different, non-empty loader name is already there. The truck is
		/// saved with the new Loader and start time before the UPDATE, but TruckState becomes
		/// LoadingMe only if the UPDATE returns 1.
		/// </summary>
		public bool StartTruck_BG(Truck t)
		{
			try
			{

				_lasterror = "";


				String sql1 =
					String.Format("SELECT `loader`,`loaderstart` FROM `truckm` WHERE `trkno`='" + Repository.SqlQuote(t.TruckNo) + "'");
				NorviRio.CP_RESULT result = CPGlobals.CPServer.Query(sql1);

				if (result == null)
				{
					_lasterror = "StartTruck: Truck record not found on the server for Truck # " + t.TruckNo;
					return false;
				}

				System.Data.DataColumn colLoader = result.ColumnByFieldname("loader");
				System.Data.DataColumn colStartLoad = result.ColumnByFieldname("loaderstart");
				if (colLoader == null)
				{
					_lasterror =  "StartTruck: loader column not found in query result.";
					return false;
				}
				if (colStartLoad == null)
				{
					_lasterror = "StartTruck: loaderstart column not found in query result.";
					return false;
				}

				// An empty result set makes this index throw, and the outer catch turns that into
				// a false return.
				System.Data.DataRow dr = result.FieldValues.Rows[0];

				String ldr = ((string)dr[colLoader]);
				if (String.IsNullOrEmpty(ldr) == false)
				{
					if (ldr != CPGlobals.Settings.Username)
					{
						_lasterror = "Error: Truck is assigned to someone else.";
						return false;
					}
				}
				DateTime start = DateTime.MinValue;

				// A loaderstart value that is not a DateTime falls back to MinValue, which below
				// means the load starts now. An existing start time is kept as it is.
				try
				{
					start = (DateTime)(dr[colStartLoad]);
				}
				catch
				{
					start = DateTime.MinValue;
				}

				t.Loader = CPGlobals.Settings.Username;
				if (start == DateTime.MinValue)
				{
					t.StartLoadTime = DateTime.Now;
				}
				else
				{
					t.StartLoadTime = start;
				}
				SaveElement(t);

				// Only the time of day is sent, e.g. a start at 14:05:09 on any date sends
				// 14:05:09.
				String strstart = t.StartLoadTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
				String sql =
					"UPDATE `truckm` SET `loaderstart`='" + strstart + "',`loader`='" + Repository.SqlQuote(t.Loader) + "' " +
					"WHERE `trkno`='" + Repository.SqlQuote(t.TruckNo) + "';";

				int sqlresult = CPGlobals.CPServer.Sql(sql);

				if (sqlresult != 1)
				{

					_lasterror = "UploadTruck UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
					NorviRio.cputilities.Log(sql);
				
					return false;
				}

			}
			catch (Exception e)
			{
				_lasterror = "UploadTruck UPDATE SQL command threw an exception: " + e.Message;

				return false;
			}
			t.TruckState = TruckStates.LoadingMe;
			SaveElement(t);
			return true;
		}


		/// <summary>
		/// Sets loader to an empty string on the server. Locally only TruckState changes, and only
		/// after the UPDATE returns 1; the Loader field keeps its value.
		/// </summary>
		public bool UnlockTruck_BG(Truck t)
		{
			try
			{
				String sql =
					"UPDATE `truckm` SET `loader`='" + "'" + " " +
					"WHERE `trkno`='" + Repository.SqlQuote(t.TruckNo) + "';";

				int result = CPGlobals.CPServer.Sql(sql);

				if (result != 1)
				{

					_lasterror = "UploadTruck UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
					NorviRio.cputilities.Log( sql);
		
					return false;
				}

			}
			catch (Exception e)
			{
				_lasterror = "UploadTruck UPDATE SQL command threw an exception: " + e.Message;

				return false;
			}

			t.TruckState = TruckStates.LoadingNone;
			SaveElement(t);

			return true;
		}


		/// <summary>
		/// Sends the ship date as two-digit year/month/day and the load end as a time of day, e.g.
		/// 5 March 2024 at 14:30 gives 24/03/05 and 14:30:00. A MinValue ship date sends two empty
		/// strings. On success the truck becomes CompleteLocked, the same state parsetrucks gives a
		/// truck that has a load end time.
		/// </summary>
		public bool ShipTruck_BG(Truck t)
		{
			try
			{

				String strShipDate = "";
				String strSTOP = "";
				if (t.ShipDate > DateTime.MinValue)
				{
					strShipDate = t.ShipDate.ToString("yy/MM/dd", CultureInfo.InvariantCulture);
					strSTOP = t.ShipDate.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
				}

				String sql =
				 "UPDATE `truckm` SET `shpdte`='" + strShipDate + "',`loaderend`='" + strSTOP + "' " +
					 "WHERE `trkno`='" + Repository.SqlQuote(t.TruckNo) + "';";
				int result = CPGlobals.CPServer.Sql(sql);

				if (result != 1)
				{

					_lasterror = "UploadTruck UPDATE SQL command returned: " + CPGlobals.CPServer.LastError;
					NorviRio.cputilities.Log(sql);

					return false;
				}

			}
			catch (Exception e)
			{
				_lasterror = "UploadTruck UPDATE SQL command threw an exception: " + e.Message;

				return false;
			}
			t.TruckState = TruckStates.CompleteLocked;
			SaveElement(t);
			return true;
		}

		/// <summary>
		/// Returns 0 after all three tables load, or the first negative code, with LastError taken
		/// from the repository that failed. parsetrucks and ParseOrders clear their tables before
		/// filling them, so stopping part-way can leave newly loaded trucks beside emptied or
		/// partly filled orders.
		/// </summary>
		public int DownloadTrucks()
		{

			NorviRio.cputilities.Log("DownloadTrucks - START");
			_lasterror = "";

			System.Collections.Generic.Dictionary<string, string> moreargs =
				new System.Collections.Generic.Dictionary<string, string>();

			moreargs["CPWRITER"] = "1";
			moreargs["HEADER"] = "yes";
			moreargs["USERNAME"] = CPGlobals.Settings.Username;


			NorviRio.ReportResult result = CPGlobals.CPServer.RunReport("cl", "mob_gettrucks", "", moreargs);
			if (result.ErrorMessage.Length > 0)
			{
				_lasterror = result.ErrorMessage;
				NorviRio.cputilities.Log("DownloadTrucks - End: RunReport error");
				return -1;
			}

			NorviRio.CP_RESULT table = result.GetTable("trucks");
			int res = parsetrucks(table);
			if (res < 0)
			{
				NorviRio.cputilities.Log("DownloadTrucks - End: parsetrucks error");
				return res;
			}

			table = result.GetTable("drops");
			res = Repository.OrderDB.ParseOrders(table);
			if (res < 0)
			{
				NorviRio.cputilities.Log("DownloadTrucks - End: parseorders error");
				_lasterror = Repository.OrderDB.LastError;
				return res;
			}

			table = result.GetTable("orderitems");
			res = Repository.OrderItemDB.ParseOrderItems(table);
			if (res < 0)
			{
				NorviRio.cputilities.Log("DownloadTrucks - End: parseorderitems error");
				_lasterror = Repository.OrderItemDB.LastError;
				return res;
			}

			NorviRio.cputilities.Log("DownloadTrucks - End");
			return 0;
		}

		/// <summary>
		/// Returns 0, or -1 with LastError set. A null result fails before anything is deleted.
		/// After that check, all trucks are deleted before the columns are checked, so a missing
		/// column leaves the table empty.
		/// </summary>
		private int parsetrucks(NorviRio.CP_RESULT result)
		{
			NorviRio.cputilities.Log("parsetrucks - START");

			if (result == null)
			{
				_lasterror = "Error loading results, result is null";
				NorviRio.cputilities.Log("parsetrucks error: " + _lasterror);
				NorviRio.cputilities.Log("parsetrucks - END");
				return -1;
			}

			DeleteAll<Truck>();

			int trkcount;
			System.Data.DataColumn colTrkno = result.ColumnByFieldname("trkno");
			System.Data.DataColumn colTrkName = result.ColumnByFieldname("name");
			System.Data.DataColumn colTrkBay = result.ColumnByFieldname("bay");
			System.Data.DataColumn colSchDte = result.ColumnByFieldname("schdte");
			System.Data.DataColumn colShpDte = result.ColumnByFieldname("shpdte");
			System.Data.DataColumn colArrivDte = result.ColumnByFieldname("arrdate");
			System.Data.DataColumn colArrivTime = result.ColumnByFieldname("arrtime");
			System.Data.DataColumn colTrkCo = result.ColumnByFieldname("trk_co");
			System.Data.DataColumn colInstr = result.ColumnByFieldname("instructions");
			System.Data.DataColumn colDriver = result.ColumnByFieldname("driver");
			System.Data.DataColumn colLoader = result.ColumnByFieldname("loader");
			System.Data.DataColumn colStartLoad = result.ColumnByFieldname("loaderstart");
			System.Data.DataColumn colStopLoad = result.ColumnByFieldname("loaderend");
			System.Data.DataColumn colLoadNotes = result.ColumnByFieldname("loadnotes");

			if (colTrkno == null)
			{
				_lasterror = "DownloadTrucks: trkno column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colTrkName == null)
			{
				_lasterror = "DownloadTrucks: trknme column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colTrkBay == null)
			{
				_lasterror = "DownloadTrucks: bay column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colSchDte == null)
			{
				_lasterror = "DownloadTrucks: schdte column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colShpDte == null)
			{
				_lasterror = "DownloadTrucks: shpdte column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colArrivDte == null)
			{
				_lasterror =
					"DownloadTrucks: arrdate column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colArrivTime == null)
			{
				_lasterror =
					"DownloadTrucks: arrtime column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colTrkCo == null)
			{
				_lasterror = "DownloadTrucks: trkno column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colInstr == null)
			{
				_lasterror = "DownloadTrucks: instr column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colDriver == null)
			{
				_lasterror = "DownloadTrucks: driver column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colLoader == null)
			{
				_lasterror = "DownloadTrucks: loader column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colStartLoad == null)
			{
				_lasterror =
					"DownloadTrucks: loaderstart column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colStopLoad == null)
			{
				_lasterror =
					"DownloadTrucks: loaderend column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}
			if (colLoadNotes == null)
			{
				_lasterror =
					"DownloadTrucks: loadnotes column not found in the trucks dataset in mob_gettrucks.";
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}





			try
			{

				// A repeated truck number keeps only its first row. Date cells that are not
				// DateTime values become MinValue, and arrtime keeps only the time of day of its
				// DateTime, with a zero span on failure. The text columns are cast without a
				// fallback, so a non-string cell throws and the outer catch returns -1, keeping
				// the trucks saved so far.
				foreach (System.Data.DataRow dr in result.FieldValues.Rows)
				{
					string trkno = (string)dr[colTrkno];
					if (!Contains(trkno))
					{

						Truck t = new Truck();
						t.TruckNo = trkno;
						t.TruckName = (string)dr[colTrkName];
						t.Bay = (string)dr[colTrkBay];
						try
						{
							t.SchedDate = (DateTime)(dr[colSchDte]);
						}
						catch
						{
							t.SchedDate = DateTime.MinValue;
						}
						try
						{
							t.ShipDate = (DateTime)(dr[colShpDte]);
						}
						catch
						{
							t.ShipDate = DateTime.MinValue;
						}
						try
						{
							t.ArriveDate = (DateTime)(dr[colArrivDte]);
						}
						catch
						{
							t.ArriveDate = DateTime.MinValue;
						}
						try
						{
							t.ArriveTime = ((DateTime)(dr[colArrivTime])).TimeOfDay;
						}
						catch
						{
							t.ArriveTime = new TimeSpan();
						}

						try
						{
							t.StartLoadTime = (DateTime)(dr[colStartLoad]);
						}
						catch
						{
							t.StartLoadTime = DateTime.MinValue;
						}
						try
						{
							t.StopLoadTime = (DateTime)(dr[colStopLoad]);
						}
						catch
						{
							t.StopLoadTime = DateTime.MinValue;
						}

						t.TruckCo = (string)dr[colTrkCo];
						t.Instructions = (string)dr[colInstr];
						t.Driver = (string)dr[colDriver];
						t.LoadNotes = (string)dr[colLoadNotes];
						t.Loader = (string)dr[colLoader];
						setTruckState(t);

						SaveElement(t);

					}
				}
			}
			catch (Exception e)
			{
				_lasterror = "ParseTrucks: Exception thrown: " + e.Message;
				NorviRio.cputilities.Log(_lasterror);
				return -1;
			}

			trkcount = Count();
			NorviRio.cputilities.Log("parsetrucks - END: Loaded " + System.Convert.ToString(trkcount) + " trucks");
			return 0;
		}

		/// <summary>
		/// The checks run in priority order. Any load end time gives CompleteLocked, even when the
		/// loader is this user. Otherwise a loader equal to the current username gives LoadingMe,
		/// another non-empty loader gives LoadingOther, and no loader gives NotStarted.
		/// </summary>
		private void setTruckState(Truck truck)
		{
			if (truck.StopLoadTime > DateTime.MinValue)
			{
				truck.TruckState = TruckStates.CompleteLocked;
			}
			else if (truck.Loader == CPGlobals.Settings.Username)
			{
				truck.TruckState = TruckStates.LoadingMe;
			}
			else if (!String.IsNullOrEmpty(truck.Loader))
			{
				truck.TruckState = TruckStates.LoadingOther;
			}
			else
				truck.TruckState = TruckStates.NotStarted;
		}

	}
}
