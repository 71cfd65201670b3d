using System;
using System.Globalization;
using System.Linq;
using BelvaVan;
using Xamarin.Forms;
using Xunit;
using static AppTests.Harness;

namespace AppTests
{
    /// <summary>
    /// The jobs that change data on the server, run against the stand-in. Each begins behind the
    /// licence check (Harness.OpenTransactionBehindLicence) and runs the pages' own handlers.
    /// </summary>
    public class LoadingTests
    {
        /// <summary>
        /// T1 is this user's truck, T2 is bob's, T3 has no loader, and T4 is bob's but has a loader
        /// end time. The download test expects these as LoadingMe, LoadingOther, NotStarted and
        /// CompleteLocked.
        /// </summary>
        static StandInServer Yard()
        {
            var server = new StandInServer();
            server.AddTruck("T1", "Mine", "2026-12-14", loader: StandInServer.User);
            server.AddTruck("T2", "Others", "2026-12-14", loader: "bob");
            server.AddTruck("T3", "Free", "2026-12-15");
            server.AddTruck("T4", "Gone", "2026-12-15", loader: "bob");
            server.Execute("UPDATE truckm SET loaderend = '15:00:00', shpdte = ? WHERE trkno = 'T4'", new DateTime(2026, 12, 12).ToString("yy/MM/dd"));
            // The load orders run against the insertion order, O1 with 2 and O2 with 1. The
            // download test still expects O1 first.
            server.AddOrder("T1", "O1", 2);
            server.AddOrder("T1", "O2", 1);
            server.AddOrder("T3", "O3");
            // Widget is shipped 4 of 10 and stays open. Gadget has no shipped quantity but has a
            // ship date in dd/MM/yy, and comes down complete with Qty 3 and a ship date of 13
            // December.
            server.AddLine("O1", 11, "Widget", 10, shpqty: 4);
            server.AddLine("O1", 12, "Gadget", 3, dteshp: "13/12/26");
            server.AddLine("O2", 21, "Nut", 2);
            server.AddLine("O3", 31, "Bolt", 5);
            return server;
        }

        /// <summary>The truck list's download, from behind the licence check.</summary>
        static void Download(App app, StandInServer server)
        {
            OpenTransactionBehindLicence(server);
            // The download handler answers true when it finishes.
            Assert.Equal(true, Call(Current(app), "downloadtouchup2_BG"));
        }

        static Truck Local(string trkno) => Repository.TruckDB.FindTruck(trkno);

        static A2_TruckDetailPage OpenTruck(App app, string trkno)
        {
            // The truck is found by its group first, then by its position inside that group, as
            // TapRow takes them.
            var trucks = ((System.Collections.IEnumerable)TruckList(app).ItemsSource).Cast<DisplayGroup>().ToList();
            int group = trucks.FindIndex(g => g.Any(t => t.TruckNo == trkno));
            TapRow(TruckList(app), group, trucks[group].ToList().FindIndex(t => t.TruckNo == trkno));
            return Assert.IsType<A2_TruckDetailPage>(Current(app));
        }

        /// <summary>
        /// Runs a button's handler with the confirm answered, and waits until its job closes
        /// the loading dialog.
        /// </summary>
        static void Press(Page page, string handler, string answer)
        {
            // Split gives one more piece than there are occurrences. With two earlier closes the
            // length is 3, and the wait is for 4, so a dialog closed earlier isn't mistaken for
            // this job's.
            int closed = Output.Split("[Loading] done").Length;
            // The confirm's answer is queued before the handler asks it.
            Answer(answer + "\n");
            Call(page, handler, null, EventArgs.Empty);
            WaitFor(() => Output.Split("[Loading] done").Length > closed, "the loading dialog to close");
        }

        [Fact]
        public void Download_ReplacesTheStoreWithTrucksOrdersAndLines()
        {
            using var server = Yard();
            App app = Start();
            // A truck saved before the download must be gone afterwards, since the download
            // replaces the store.
            Repository.TruckDB.SaveTruck(new Truck { TruckNo = "OLD", TruckName = "Stale" });
            Download(app, server);

            Assert.Null(Local("OLD"));
            Assert.Equal(new[] { TruckStates.LoadingMe, TruckStates.LoadingOther, TruckStates.NotStarted, TruckStates.CompleteLocked },
                new[] { "T1", "T2", "T3", "T4" }.Select(t => Local(t).TruckState));
            Assert.Equal(new DateTime(2026, 12, 12), Local("T4").ShipDate);
            // Trucks are grouped under their schedule date: 2026-12-14 is a Monday and 2026-12-15
            // a Tuesday.
            Assert.Equal(new[] { "Monday, December 14", "T1|Mine|1", "T2|Others|1", "Tuesday, December 15", "T3|Free|1", "T4|Gone|1" }, Shown(app));

            var orders = Repository.OrderDB.GetOrdersForTruckId(Local("T1").Id);
            Assert.Equal(new[] { ("O1", 2), ("O2", 1) }, orders.Select(o => (o.Orderno, o.LoadOrder)));
            var lines = Repository.OrderItemDB.GetItemsForOrderId(orders[0].Id);
            Assert.Equal(new[] { ("Widget", 4.0, 10.0, false), ("Gadget", 3.0, 3.0, true) }, lines.Select(l => (l.Product, l.Qty, l.ServerQty, l.IsComplete)));
            Assert.Equal(("Note", new DateTime(2026, 12, 13)), (lines[1].Notes, lines[1].DownloadedShipDate));

            Tap(OpenTruck(app, "T1"), "InfoButton");
            var info = (A2a_TruckInfoPageViewModel)Current(app).BindingContext;
            Assert.Equal(new TimeSpan(13, 30, 0), info.TheTruck.ArriveTime);
            Assert.Contains(info.PropertyList, p => p.Code == "Arrival Time" && p.DisplayName == info.TheTruck.ArriveTimeStr);
            Assert.Contains(info.PropertyList, p => p.Code == "Driver" && p.DisplayName == "Dan");
            // Cancelling on the info page must leave the downloaded driver and loader as they
            // were.
            info.CancelChanges();
            Assert.Equal(("Dan", StandInServer.User), (Local("T1").Driver, Local("T1").Loader));
        }

        [Theory]
        [InlineData("truckm", "bay", "DownloadTrucks: bay column not found in the trucks dataset in mob_gettrucks.")]
        [InlineData("orders", "cusnme", "DownloadTrucks: cusnme column not found in the drops dataset in mob_gettrucks.")]
        [InlineData("ordtl1", "product", "DownloadTrucks: product column not found in the drops dataset in mob_gettrucks.")]
        public void Download_AColumnMissingFromATableIsNamedInTheAlert(string table, string column, string alert)
        {
            using var server = Yard();
            server.Execute("ALTER TABLE " + table + " DROP COLUMN " + column);
            App app = Start();
            Download(app, server);
            Assert.Contains("[Error!] " + alert, Output);
        }

        [Fact]
        public void Download_KeepsTheFirstOfADuplicateTruckOrOrderNumber()
        {
            using var server = Yard();
            // The second T3 and a second O1 (on T3) come after the first ones. Keeping the first
            // gives T3 the name Free, leaves O1 on T1 and keeps three orders.
            server.AddTruck("T3", "Second T3", "2026-12-15");
            server.AddOrder("T3", "O1");
            App app = Start();
            Download(app, server);
            Assert.Equal("Free", Repository.TruckDB.GetAllTrucks().Single(t => t.TruckNo == "T3").TruckName);
            Assert.Equal(Local("T1").Id, Repository.OrderDB.FindOrder("O1").TruckId);
            Assert.Equal(3, Repository.OrderDB.Count());
        }

        [Fact]
        public void CheckOut_PutsThisUserAsLoader_OrSaysTheTruckIsSomeoneElses()
        {
            using var server = Yard();
            server.AddTruck("T5", "Taken", "2026-12-15");
            App app = Start();
            Download(app, server);
            // After the download, T5 is given to bob on the server only. The check-out must find
            // this on the server, since the app's copy still shows T5 free.
            server.Execute("UPDATE truckm SET loader = 'bob' WHERE trkno = 'T5'");

            A2_TruckDetailPage page = OpenTruck(app, "T3");
            // The transaction is opened after the truck page has appeared, because the page's own
            // checks close this connection.
            OpenTransactionBehindLicence(server);
            // fi-FI writes times with dots. The colon pattern below therefore checks that the
            // check-out writes loaderstart the same in every region.
            using (UseRegion("fi-FI"))
                Press(page, "GoShipIt", "y");
            WaitFor(() => Local("T3").TruckState == TruckStates.LoadingMe, "the check-out");
            Assert.Contains("Do you want to check-out this truck?", Output);
            Assert.Equal(StandInServer.User, server.Scalar<string>("SELECT loader FROM truckm WHERE trkno = 'T3'"));
            Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2}$", server.Scalar<string>("SELECT loaderstart FROM truckm WHERE trkno = 'T3'"));
            Assert.Equal(StandInServer.User, Local("T3").Loader);
            Assert.NotEqual(DateTime.MinValue, Local("T3").StartLoadTime);
            WaitFor(() => ((A2_TruckDetailPageViewModel)page.BindingContext).BGColor == (Color)Application.Current.Resources["myTruckColor"], "the page to show it");

            Tap(page, "BackButton");
            page = OpenTruck(app, "T5");
            OpenTransactionBehindLicence(server);
            Press(page, "GoShipIt", "y");
            WaitFor(() => Output.Contains("[Error] Error: Truck is assigned to someone else."), "the alert");
            Assert.Equal(TruckStates.NotStarted, Local("T5").TruckState);
        }

        static A3_OrderDetailPage OpenOrder(App app, A2_TruckDetailPage truckPage, int index)
        {
            // The order list has no groups, so the index is the order's row.
            truckPage.FindByName<ListView>("OrderListView").NotifyRowTapped(index, null);
            return Assert.IsType<A3_OrderDetailPage>(Current(app));
        }

        [Fact]
        public void OrderLines_EveryLineDoneReadiesTheTruck_ReopeningALineTakesItBack()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            A2_TruckDetailPage truckPage = OpenTruck(app, "T1");

            A3_OrderDetailPage order = OpenOrder(app, truckPage, 0);
            // Finishing O1 alone keeps the truck LoadingMe. Only with O2 done as well does it
            // become CompleteNeedsUpload.
            Tap(order, "CompleteAllButton");
            Tap(order, "BackButton");
            Assert.True(Repository.OrderDB.FindOrder("O1").IsComplete);
            Assert.Equal(TruckStates.LoadingMe, Local("T1").TruckState);

            order = OpenOrder(app, truckPage, 1);
            Tap(order, "CompleteAllButton");
            Tap(order, "BackButton");
            Assert.Equal(TruckStates.CompleteNeedsUpload, Local("T1").TruckState);

            order = OpenOrder(app, truckPage, 1);
            // The first cell of O2 is its only line, Nut (21). Switching it off reopens the order
            // and the truck.
            Find<Switch>(((ViewCell)CellAt(order.FindByName<ListView>("OrderItemListView"), 0)).View).IsToggled = false;
            Tap(order, "BackButton");
            Assert.False(Repository.OrderDB.FindOrder("O2").IsComplete);
            Assert.Equal(TruckStates.LoadingMe, Local("T1").TruckState);
            // A change in the order page stays on the phone: the server still holds shipped 0
            // until an upload.
            Assert.Equal(0, server.Scalar<double>("SELECT shpqty FROM ordtl1 WHERE linenumber = 21"));
        }

        static OrderItem Line(int linenumber) => Repository.OrderItemDB.FindOrderItem(linenumber);

        [Fact]
        public void Upload_SendsChangedLinesAndChecksTheTruckIn()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            OrderItem widget = Line(11);
            // 6.5 is uploaded under fi-FI, where the decimal comma must not reach the server. The
            // server must read back 6.5.
            widget.Qty = 6.5;
            widget.IsComplete = true;
            Repository.OrderItemDB.SaveOrderItem(widget);

            A2_TruckDetailPage page = OpenTruck(app, "T1");
            // The note is typed in the line's editor; Back hides the keyboard, which takes the
            // focus off the editor, and that saves the line.
            A3_OrderDetailPage order = OpenOrder(app, page, 0);
            var cells = ((ITemplatedItemsView<Cell>)order.FindByName<ListView>("OrderItemListView")).TemplatedItems;
            Editor note = Find<Editor>(cells.Cast<A3_ProductCell>().First(c => c.CellItem.Linenumber == 11).View);
            ((IVisualElementController)note).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            note.Text = "Left one";
            Tap(order, "BackButton");
            Assert.Equal("Left one", Line(11).InternalNotes);

            OpenTransactionBehindLicence(server);
            using var region = UseRegion("fi-FI");
            Press(page, "GoUpload", "yes");
            WaitFor(() => Local("T1").TruckState == TruckStates.LoadingNone, "the check-in");

            Assert.Contains("Do you want to upload your changes and check-in the truck", Output);
            Assert.Equal(6.5, server.Scalar<double>("SELECT shpqty FROM ordtl1 WHERE linenumber = 11"));
            Assert.Equal(("Note", "Left one"), (server.Scalar<string>("SELECT notes FROM ordtl1 WHERE linenumber = 11"),
                server.Scalar<string>("SELECT internalnotes FROM ordtl1 WHERE linenumber = 11")));
            Assert.Equal(DateTime.Today.ToString("dd/MM/yy", CultureInfo.InvariantCulture), server.Scalar<string>("SELECT dteshp FROM ordtl1 WHERE linenumber = 11"));
            Assert.Equal("", server.Scalar<string>("SELECT dteshp FROM ordtl1 WHERE linenumber = 21"));
            // A check-in clears the loader on the server.
            Assert.Equal("", server.Scalar<string>("SELECT loader FROM truckm WHERE trkno = 'T1'"));
            WaitFor(() => ((A2_TruckDetailPageViewModel)page.BindingContext).BGColor == Color.Default, "the page to show it");
        }

        [Fact]
        public void Upload_ALineWithNoLineNumberIsNamedAndTheRestGoesOn()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            Order o1 = Repository.OrderDB.FindOrder("O1");
            // Line number 0 is not a valid line. The upload must name this line and still send
            // Nut's quantity of 1.
            Repository.OrderItemDB.SaveOrderItem(new OrderItem { OrderId = o1.Id, TruckId = o1.TruckId, Linenumber = 0, Product = "Extra" });
            OrderItem nut = Line(21);
            nut.Qty = 1;
            Repository.OrderItemDB.SaveOrderItem(nut);

            A2_TruckDetailPage page = OpenTruck(app, "T1");
            OpenTransactionBehindLicence(server);
            Press(page, "GoUpload", "y");
            WaitFor(() => Output.Contains("Unable to update Product: Extra on order #O1:\nUploadChangesForOrder: Invalid linenumber for product."), "the alert");
            Assert.Equal(1, server.Scalar<double>("SELECT shpqty FROM ordtl1 WHERE linenumber = 21"));
        }

        [Fact]
        public void Ship_FromLoadingMe_CompletesEveryOrderAndLocksTheTruck()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            A2_TruckDetailPage page = OpenTruck(app, "T1");
            OpenTransactionBehindLicence(server);
            using var region = UseRegion("fi-FI");
            Press(page, "GoShipIt", "y");
            WaitFor(() => Local("T1").TruckState == TruckStates.CompleteLocked, "the truck to ship");

            string today = DateTime.Today.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
            // Shipping writes today in each column's own format: dd/MM/yy on orders and lines,
            // yy/MM/dd on the truck. Widget keeps its shipped 4 rather than its 10.
            Assert.Equal(new[] { today, today }, new[] { "O1", "O2" }.Select(o => server.Scalar<string>("SELECT dteshp FROM orders WHERE orderno = ?", o)));
            Assert.Equal(new[] { today, today, today }, new[] { 11, 12, 21 }.Select(l => server.Scalar<string>("SELECT dteshp FROM ordtl1 WHERE linenumber = ?", l)));
            Assert.Equal(4, server.Scalar<double>("SELECT shpqty FROM ordtl1 WHERE linenumber = 11"));
            Assert.Equal(DateTime.Today.ToString("yy/MM/dd", CultureInfo.InvariantCulture), server.Scalar<string>("SELECT shpdte FROM truckm WHERE trkno = 'T1'"));
            Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2}$", server.Scalar<string>("SELECT loaderend FROM truckm WHERE trkno = 'T1'"));

            Tap(page, "BackButton");
            Truck shown = ((System.Collections.IEnumerable)TruckList(app).ItemsSource).Cast<DisplayGroup>().SelectMany(g => g).Single(t => t.TruckNo == "T1");
            // A shipped truck shows in the shipped colour at half opacity.
            Assert.Equal(((Color)Application.Current.Resources["shippedColor"], 0.5), (shown.BGColor, shown.Opacity));

            // The server answers the dates it keeps in the app's formats as dates again.
            Download(app, server);
            Assert.Equal((TruckStates.CompleteLocked, DateTime.Today), (Local("T1").TruckState, Local("T1").ShipDate));
        }

        [Fact]
        public void Ship_FromCompleteNeedsUpload_ShipsTheTruck()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            Truck truck = Local("T1");
            foreach (Order order in Repository.OrderDB.GetOrdersForTruckId(truck.Id))
            {
                order.IsComplete = true;
                Repository.OrderDB.SaveOrder(order);
            }
            // All orders are marked done first, so SetTruckDone puts the truck at
            // CompleteNeedsUpload before the ship.
            Repository.TruckDB.SetTruckDone(truck.Id);
            Assert.Equal(TruckStates.CompleteNeedsUpload, Local("T1").TruckState);

            A2_TruckDetailPage page = OpenTruck(app, "T1");
            OpenTransactionBehindLicence(server);
            Press(page, "GoShipIt", "y");
            WaitFor(() => Local("T1").TruckState == TruckStates.CompleteLocked, "the truck to ship");
            Assert.Contains("Are you ready to mark this truck as shipped?\nShipped trucks", Output);
            Assert.Equal(DateTime.Today.ToString("yy/MM/dd"), server.Scalar<string>("SELECT shpdte FROM truckm WHERE trkno = 'T1'"));
        }

        [Fact]
        public void UploadOrShip_CancelledOnTheLoadingDialog_StillEndsTheTransaction()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            A2_TruckDetailPage page = OpenTruck(app, "T1");
            foreach (string job in new[] { "GoUpload", "GoShipIt" })
            {
                OpenTransactionBehindLicence(server);
                // The next loading dialog is cancelled. The job must still end the transaction and
                // close its connection.
                Acr.UserDialogs.UserDialogs.CancelNextLoading = true;
                Press(page, job, "y");
                Assert.False(Connection.Connected, job + " left the transaction's connection open.");
            }
            Assert.Contains("[Upload Canceled] Upload canceled. The truck has been marked as complete", Output);
        }

        static A2a_TruckInfoPage OpenInfoWithPendingChange(App app, StandInServer server)
        {
            Truck truck = Local("T1");
            truck.Bay = "B7";
            // UnsavedChanges makes the info page's Back upload the truck.
            truck.UnsavedChanges = true;
            Repository.TruckDB.SaveTruck(truck);
            Tap(OpenTruck(app, "T1"), "InfoButton");
            OpenTransactionBehindLicence(server);
            return Assert.IsType<A2a_TruckInfoPage>(Current(app));
        }

        [Fact]
        public void TruckInfo_BackUploadsAPendingChange()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            // The arrival is cleared on the server only. The upload then writes back the phone's
            // own values: 2026-12-14 and 13:30.
            server.Execute("UPDATE truckm SET arrdate = '', arrtime = '' WHERE trkno = 'T1'");

            A2a_TruckInfoPage info = OpenInfoWithPendingChange(app, server);
            Assert.Contains(((A2a_TruckInfoPageViewModel)info.BindingContext).PropertyList, p => p.Code == "Bay" && p.DisplayName == "B7");
            Tap(info, "BackButton");

            Assert.Equal(("B7", "2026-12-14", "13:30"), (server.Scalar<string>("SELECT bay FROM truckm WHERE trkno = 'T1'"),
                server.Scalar<string>("SELECT arrdate FROM truckm WHERE trkno = 'T1'"), server.Scalar<string>("SELECT arrtime FROM truckm WHERE trkno = 'T1'")));
            Assert.False(Local("T1").UnsavedChanges);
            Assert.DoesNotContain("Error updating the server.", Output);
        }

        [Fact]
        public void TruckInfo_AnUpdateThatTouchesNoRowKeepsTheChangeAndAlerts()
        {
            using var server = Yard();
            App app = Start();
            Download(app, server);
            // With T1 gone from the server, the update changes no row. The phone must keep Bay B7
            // and the pending flag, and alert.
            server.Execute("DELETE FROM truckm WHERE trkno = 'T1'");

            Tap(OpenInfoWithPendingChange(app, server), "BackButton");
            Assert.Contains("[Error!] Error updating the server. Revisit this screen to re-attempt the upload.\nThe error was: SaveAndUploadUnmanagedData UPDATE SQL command returned: ", Output);
            Assert.True(Local("T1").UnsavedChanges);
            Assert.Equal("B7", Local("T1").Bay);
        }
    }
}
