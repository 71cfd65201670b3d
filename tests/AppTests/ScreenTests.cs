using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using BelvaVan;
using Xamarin.Forms;
using Xunit;
using static AppTests.Harness;

namespace AppTests
{
    /// <summary>The screens of the app, driven through their controls with no server.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Saves a truck straight into the local store so the screens can be driven with no server.
        /// Bay and notes come from the number: "7" gives bay "B7" and notes "Load 7", which the
        /// tests assert on.
        /// </summary>
        static Truck LocalTruck(string no, string name, DateTime sched, TruckStates state = TruckStates.LoadingMe)
        {
            var truck = new Truck { TruckNo = no, TruckName = name, Bay = "B" + no, SchedDate = sched, TruckState = state, LoadNotes = "Load " + no };
            Repository.TruckDB.SaveTruck(truck);
            return truck;
        }

        /// <summary>
        /// LoadOrder 4 is what the order page title shows as "Load #4". Each product becomes a line
        /// numbered from 1 with quantity 5, the value the quantity popup opens with. The lines are
        /// written after the order and point to it through order.Id.
        /// </summary>
        static Order LocalOrder(Truck truck, string orderno, params string[] products)
        {
            var order = new Order { Orderno = orderno, TruckId = truck.Id, TruckNo = truck.TruckNo, CustomerName = "Cust " + orderno, LoadOrder = 4 };
            Repository.OrderDB.SaveOrder(order);
            int line = 1;
            foreach (string product in products)
                Repository.OrderItemDB.SaveOrderItem(new OrderItem { OrderId = order.Id, TruckId = truck.Id, Linenumber = line++, Product = product, Qty = 5 });
            return order;
        }

        [Fact]
        public void Start_ShowsNoDataThenTrucksGroupedByScheduledDay()
        {
            App app = Start();
            // An empty store still shows one group, headed "No Data".
            Assert.Equal(new[] { "No Data", "|none|" }, Shown(app));

            // The trucks are saved out of order so the list must sort the groups by scheduled day
            // and the rows inside a group by truck number.
            LocalTruck("2", "Second", new DateTime(2026, 12, 15));
            LocalTruck("1", "First", new DateTime(2026, 12, 14));
            LocalTruck("3", "Third", new DateTime(2026, 12, 14));
            // The page is cycled so the list reads the store again and picks up the new trucks.
            Current(app).SendDisappearing();
            Current(app).SendAppearing();
            Assert.Equal(new[] { "Monday, December 14", "1|First|B1", "3|Third|B3", "Tuesday, December 15", "2|Second|B2" },
                Shown(app));
        }

        [Fact]
        public void Start_OnAScreenWiderThan720ScalesTheFonts()
        {
            // The display is set before Start because the font sizes are chosen at startup. 1080
            // is wider than 720.
            Xamarin.Essentials.DeviceDisplay.MainDisplayInfo = new Xamarin.Essentials.DisplayInfo(1080);
            try
            {
                App app = Start();
                // StdFontSize is the base 14 scaled by 1.2, i.e. 16.8.
                Assert.Equal(("Large", 24.0, 14 * 1.2, 48.0, (short)90), (CPGlobals.DisplayType, (double)app.Resources["LgFontSize"],
                    (double)app.Resources["StdFontSize"], (double)app.Resources["StdRowHeight"], (short)app.Resources["LgRowHeight"]));
            }
            finally
            {
                // Restored in finally so later starts see a 720 screen, which the next assertion
                // shows counts as small.
                Xamarin.Essentials.DeviceDisplay.MainDisplayInfo = new Xamarin.Essentials.DisplayInfo(720);
            }
            App small = Start();
            Assert.Equal(("Small", 20.0), (CPGlobals.DisplayType, (double)small.Resources["LgFontSize"]));
        }

        [Fact]
        public void HelpButton_ShowsTheSixSampleTrucksWithTheirNotes()
        {
            App app = Start();
            Tap(Current(app), "InfoButton");

            var page = Assert.IsType<A1a_AppInfoPage>(Current(app));
            // Each sample truck is drawn as a Grid bound to a Truck.
            var samples = Descendants(page).OfType<Grid>().Where(g => g.BindingContext is Truck).ToList();
            Assert.Equal(6, samples.Count);
            var texts = Descendants(page).OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("Orange trucks are currently checked out by someone else.", texts);
            Assert.Contains("Green trucks have been marked as shipped. You will only see these until you re-download data.", texts);
            Assert.Contains("Delayed truck", texts);

            // The page's image button leads back to the truck list.
            Find<ImageButton>(page).SendClicked();
            Assert.IsType<A1_TruckListPage>(Current(app));
        }

        static ExtendedEntryField[] Entries(Page page) => Descendants(page).OfType<ExtendedEntryField>().ToArray();

        /// <summary>
        /// Writes the settings directly, so the settings page shows them when it opens.
        /// </summary>
        static void StoreSettings(string address, int port)
        {
            CPGlobals.Settings.ServerAddress = address;
            CPGlobals.Settings.ServerPort = port;
            CPGlobals.Settings.DatabaseName = "trucks";
            CPGlobals.Settings.Username = "loader1";
            CPGlobals.Settings.Password = "secret";
        }

        [Fact]
        public void Settings_BackKeepsTheEditsEmptiesTheStoreAndTheyOutliveARestart()
        {
            App app = Start();
            StoreSettings("127.0.0.2", 6400);
            LocalTruck("1", "First", DateTime.Today);

            SettingsPage page = OpenSettings(app);
            Assert.Equal(new[] { "127.0.0.2", "6400", "trucks", "loader1", "secret" }, Entries(page).Select(e => e.Text));
            // Only the address is changed.
            Entries(page)[0].Text = "127.0.0.1";
            Tap(page, "BackButton");

            Assert.IsType<A1_TruckListPage>(Current(app));
            Assert.Equal("127.0.0.1", CPGlobals.Settings.ServerAddress);
            // Leaving with Back also removes the truck stored before the edit.
            Assert.Equal(0, Repository.TruckDB.Count());

            // The app is started again without Harness.Start, and the edited address must still be
            // there.
            app = Host.HeadlessPlatform.StartApp();
            Assert.Equal(new[] { "127.0.0.1", "6400", "trucks", "loader1", "secret" }, Entries(OpenSettings(app)).Select(e => e.Text));
        }

        [Fact]
        public void Settings_CancelPutsTheOpeningValuesBack()
        {
            App app = Start();
            StoreSettings("127.0.0.2", 6400);
            LocalTruck("1", "First", DateTime.Today);

            SettingsPage page = OpenSettings(app);
            // Three fields change, and Cancel must restore every one of them.
            Entries(page)[0].Text = "127.0.0.3";
            Entries(page)[1].Text = "7000";
            Entries(page)[3].Text = "other";
            Tap(page, "CancelButton");

            Assert.IsType<A1_TruckListPage>(Current(app));
            Assert.Equal("127.0.0.2", CPGlobals.Settings.ServerAddress);
            Assert.Equal(6400, CPGlobals.Settings.ServerPort);
            Assert.Equal("loader1", CPGlobals.Settings.Username);
            // Unlike Back, Cancel leaves the stored truck alone.
            Assert.Equal(1, Repository.TruckDB.Count());
        }

        [Fact]
        public void Settings_EachFieldsColourAndBoldFollowItsRule_TestConnectionNeedsAllFive()
        {
            App app = Start();
            SettingsPage page = OpenSettings(app);
            var vm = (SettingsPageViewModel)page.BindingContext;
            var test = Find<Button>(page, b => b.Text == "Test Connection");
            var entries = Entries(page);
            var addressLabel = Find<Label>(page, l => l.Text == "Server Addr:");

            // A fresh install has only the default port.
            Assert.Equal("6315", entries[1].Text);
            // A failing field is red #E07976 and bold; a passing one is green #82DF43 and plain.
            Assert.Equal(("#E07976", FontAttributes.Bold), (vm.ServerAddrColor, vm.ServerAddrAttr));
            // The view model holds hex strings, and the label receives them as a Color.
            Assert.Equal(Color.FromHex("#E07976"), addressLabel.TextColor);
            Assert.Equal(FontAttributes.Bold, addressLabel.FontAttributes);
            Assert.Equal(("#82DF43", FontAttributes.None), (vm.ServerPortColor, vm.ServerPortAttr));
            Assert.False(test.IsEnabled);

            entries[0].Text = "127.0.0.1";
            entries[2].Text = "trucks";
            entries[3].Text = "loader1";
            // Four of the five fields filled is still not enough.
            Assert.False(test.IsEnabled);
            entries[4].Text = "secret";
            Assert.True(test.IsEnabled);
            Assert.Equal(Color.FromHex("#82DF43"), addressLabel.TextColor);
            Assert.Equal(FontAttributes.None, addressLabel.FontAttributes);
            // A colour written back reads as the same colour.
            var colours = new StringToColorConverter();
            // Color to hex string and back must give an equal Color.
            Assert.Equal(addressLabel.TextColor, colours.Convert(colours.ConvertBack(addressLabel.TextColor, typeof(string), null, null), typeof(Color), null, null));

            // The address must be a dotted quad of bytes, the port 6000 or above, and the rest
            // not empty.
            foreach (string address in new[] { "dbserver", "127.0.1", "300.1.1.1" })
            {
                entries[0].Text = address;
                Assert.Equal("#E07976", vm.ServerAddrColor);
                Assert.False(test.IsEnabled);
            }
            entries[0].Text = "127.0.0.1";
            // 5999 is one below the lowest allowed port.
            entries[1].Text = "5999";
            Assert.Equal(("#E07976", FontAttributes.Bold), (vm.ServerPortColor, vm.ServerPortAttr));
            Assert.False(test.IsEnabled);
            // Empty port text reads as 0 rather than failing.
            entries[1].Text = "";
            Assert.Equal(0, vm.ServerPort);
            // 6000 itself is allowed.
            entries[1].Text = "6000";
            Assert.True(test.IsEnabled);
            entries[3].Text = "";
            Assert.Equal(("#E07976", FontAttributes.Bold), (vm.UsernameColor, vm.UsernameAttr));
            Assert.False(test.IsEnabled);
        }

        [Fact]
        public void TapATruck_ShowsItsOrdersAndNotes_InfoButtonAndBackReturn()
        {
            App app = Start();
            Truck truck = LocalTruck("7", "Seven", DateTime.Today);
            LocalOrder(truck, "O1", "Widget");
            LocalOrder(truck, "O2", "Bolt");
            Reappear(app);

            // Group 0, row 0 is the only truck.
            TapRow(TruckList(app), 0, 0);
            var detail = Assert.IsType<A2_TruckDetailPage>(Current(app));
            var vm = (A2_TruckDetailPageViewModel)detail.BindingContext;
            Assert.Equal("Seven", vm.TruckName);
            Assert.Equal(new[] { "O1", "O2" }, vm.OrderList.Select(o => o.Orderno));
            Assert.True(vm.ShowLoadNotes);
            Assert.Equal("Load 7", vm.LoadNotes);
            // The list unbinds a row's cell and binds it to another order.
            var cell = (A2_OrderCell)CellAt(detail.FindByName<ListView>("OrderListView"), 0);
            // Null first, as a recycling list does, so the cell must rebind and show O2 rather
            // than keep O1.
            cell.BindingContext = null;
            cell.BindingContext = vm.OrderList[1];
            Assert.Contains(Descendants(cell.View).OfType<Label>(), l => l.Text == "O2");

            Tap(detail, "InfoButton");
            var info = Assert.IsType<A2a_TruckInfoPage>(Current(app));
            Assert.Equal("Seven", info.FindByName<Label>("titlelabel").Text);
            Tap(info, "BackButton");
            // The same detail page instance comes back, not a rebuilt one.
            Assert.Same(detail, Current(app));
            Tap(detail, "BackButton");
            Assert.IsType<A1_TruckListPage>(Current(app));
        }

        static A3_OrderDetailPage OpenOrder(App app, Truck truck)
        {
            // Only from the truck list does this open the first truck; from the truck detail page
            // it goes straight to the first order.
            if (Current(app) is A1_TruckListPage)
            {
                Reappear(app);
                TapRow(TruckList(app), 0, 0);
            }
            Current(app).FindByName<ListView>("OrderListView").NotifyRowTapped(0, null);
            return Assert.IsType<A3_OrderDetailPage>(Current(app));
        }

        static A3_ProductCell Line(Page orderPage, int index) =>
            (A3_ProductCell)CellAt(orderPage.FindByName<ListView>("OrderItemListView"), index);

        [Fact]
        public void TapAnOrder_DoneSavesTheLine_CompleteAll_BackSetsOrderAndTruckDone()
        {
            App app = Start();
            Truck truck = LocalTruck("7", "Seven", DateTime.Today);
            Order order = LocalOrder(truck, "O1", "Widget", "Gadget", "Bolt");

            A3_OrderDetailPage page = OpenOrder(app, truck);
            Assert.Equal("Load #4", page.FindByName<Label>("titlelabel").Text);
            Assert.Equal(3, ((A3_OrderDetailPageViewModel)page.BindingContext).OrderItems.Count);

            A3_ProductCell widget = Line(page, 0);
            Assert.Equal("Widget", Find<Label>(widget.View, l => l.Text == "Widget").Text);
            // The notes and the switch each save the line at once, with no Back needed.
            Find<Editor>(widget.View).Text = "Top shelf";
            Find<Switch>(widget.View).IsToggled = true;
            OrderItem saved = Repository.OrderItemDB.GetOrderItem(widget.CellItem.Id);
            Assert.True(saved.IsComplete);
            Assert.Equal("Top shelf", saved.InternalNotes);

            // With one line of three complete, the order stays open and the truck stays LoadingMe.
            Tap(page, "BackButton");
            Assert.False(Repository.OrderDB.GetOrder(order.Id).IsComplete);
            Assert.Equal(TruckStates.LoadingMe, Repository.TruckDB.GetTruck(truck.Id).TruckState);

            page = OpenOrder(app, truck);
            // Every line is marked here, but the order and truck states only change on Back.
            Tap(page, "CompleteAllButton");
            Assert.True(Repository.OrderItemDB.IsOrderComplete(order.Id));
            Tap(page, "BackButton");
            Assert.True(Repository.OrderDB.GetOrder(order.Id).IsComplete);
            Assert.Equal(TruckStates.CompleteNeedsUpload, Repository.TruckDB.GetTruck(truck.Id).TruckState);
        }

        static A3_EnterQtyPopupDialog OpenQuantity(A3_ProductCell line)
        {
            Find<ExtendedButton>(line.View).SendClicked();
            A3_EnterQtyPopupDialog popup = null;
            // The popup opens asynchronously, so the test polls for it on top of the modal stack.
            WaitFor(() => (popup = Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() as A3_EnterQtyPopupDialog) != null, "the quantity popup");
            return popup;
        }

        static double SavedQty(A3_ProductCell line) => Repository.OrderItemDB.GetOrderItem(line.CellItem.Id).Qty;

        [Fact]
        public void QuantityPopup_SaveCancelBackgroundAndText()
        {
            App app = Start();
            Truck truck = LocalTruck("7", "Seven", DateTime.Today);
            LocalOrder(truck, "O1", "Widget");
            A3_ProductCell line = Line(OpenOrder(app, truck), 0);

            A3_EnterQtyPopupDialog popup = OpenQuantity(line);
            // The popup opens with the current quantity, 5 from LocalOrder.
            Assert.Equal("5", popup.FindByName<Entry>("QtyEntry").Text);
            popup.FindByName<Entry>("QtyEntry").Text = "12";
            Tap(popup, "SaveButton");
            // A second Save tap while the first is closing must still leave 12 saved.
            Tap(popup, "SaveButton");
            WaitFor(() => SavedQty(line) == 12, "the saved quantity");
            WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Count == 0, "the popup to close");

            popup = OpenQuantity(line);
            popup.FindByName<Entry>("QtyEntry").Text = "30";
            // Neither Cancel nor a later background tap stores the 30.
            Tap(popup, "CancelButton");
            popup.SendBackgroundClicked();
            WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Count == 0, "the popup to close");
            Assert.Equal(12, SavedQty(line));

            popup = OpenQuantity(line);
            popup.FindByName<Entry>("QtyEntry").Text = "lots";
            Tap(popup, "SaveButton");
            // Text that is not a number gives an alert and keeps 12.
            WaitFor(() => Output.Contains("Unable to convert the value you entered to a number."), "the alert");
            Assert.Equal(12, SavedQty(line));

            // A tap on the background answers null, which the cell stores as 0.
            popup = OpenQuantity(line);
            popup.SendBackgroundClicked();
            WaitFor(() => SavedQty(line) == 0, "the quantity to be 0");
        }

        [Fact]
        public async Task ChooseAString_FiltersByPrefix_BackReturnsThePair_CancelReturnsNull()
        {
            App app = Start();
            var names = new NameValueList();
            // "apricot" is lower case, so "AP" matching both it and "Apple" shows the prefix
            // filter ignores case.
            foreach (var (code, name) in new[] { ("A", "Apple"), ("B", "Banana"), ("C", "apricot") })
                names.Add(new CodeNamePair { Code = code, DisplayName = name });
            var page = new ChooseAStringPage(Current(app).Navigation, new ChooseAStringViewModel(names));
            var list = page.FindByName<ListView>("SelectList");

            // The choice is started before filtering and completes only on Back or Cancel.
            Task<CodeNamePair> choice = page.ChooseAString();
            page.FindByName<Entry>("FilterEntry").Text = "AP";
            Assert.Equal(new[] { "Apple", "apricot" }, ((IEnumerable)list.ItemsSource).Cast<CodeNamePair>().Select(c => c.DisplayName));
            // Row 1 counts in the filtered list, so it is "apricot" (code C), not "Banana".
            list.NotifyRowTapped(1, null);
            Tap(page, "BackButton");
            Assert.Equal("C", (await choice).Code);

            // The same page can be asked again.
            choice = page.ChooseAString();
            Tap(page, "CancelButton");
            Assert.Null(await choice);
        }
    }
}
