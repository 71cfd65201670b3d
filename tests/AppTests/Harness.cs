using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelvaVan;
using NorviRio;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

// The app keeps its state in statics (settings, the server connection, the local store), so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppTests
{
    /// <summary>
    /// Starts the app through the headless host with HOME in a folder of the tests' own, captures
    /// what the console dialogs write, and drives the screens through their controls.
    /// </summary>
    public static class Harness
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "belvavan-tests-" + Environment.ProcessId);
        static StringWriter _output;

        public static string Output => _output.ToString();

        public static App Start(string answers = "")
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "preferences.txt"));
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            if (CPGlobals.CPServer != null)
            {
                // The order page is one instance for the whole app; off the page stack it can
                // join the next test's app. Its line cells save their line when they are unbound,
                // so they are unbound here, before the store they came from is cleared.
                ((NavigationPage)Application.Current.MainPage).PopToRootAsync();
                A3_OrderDetailPage.GetOrderDetailPage(new Order());
                CPGlobals.CPServer.StopTransaction();
                CPGlobals.CPServer.Reset();
                Repository.TruckDB.Clear();
                Repository.OrderDB.Clear();
                Repository.OrderItemDB.Clear();
            }
            _output = new StringWriter();
            Console.SetOut(_output);
            Answer(answers);
            return Host.HeadlessPlatform.StartApp();
        }

        /// <summary>What follows runs as on a phone set to that region, until the result is disposed.</summary>
        public static IDisposable UseRegion(string culture)
        {
            CultureInfo before = CultureInfo.CurrentCulture, defaultBefore = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo(culture);
            return new Region(() => (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (before, defaultBefore));
        }

        sealed class Region : IDisposable
        {
            readonly Action _restore;
            public Region(Action restore) => _restore = restore;
            public void Dispose() => _restore();
        }

        /// <summary>What the loader types at the console dialog's questions, one line each.</summary>
        public static void Answer(string answers) => Console.SetIn(new StringReader(answers));

        public static Page Current(App app) => ((NavigationPage)app.MainPage).CurrentPage;

        /// <summary>Leaves the current page and comes back to it, as the phone does on return.</summary>
        public static void Reappear(App app)
        {
            Current(app).SendDisappearing();
            Current(app).SendAppearing();
        }

        public static ListView TruckList(App app) => Current(app).FindByName<ListView>("truckList");

        /// <summary>The truck list as shown: each group heading, then its trucks' number, name and bay.</summary>
        public static string[] Shown(App app) =>
            ((IEnumerable)TruckList(app).ItemsSource).Cast<DisplayGroup>()
                .SelectMany(g => new[] { g.SectionName }.Concat(g.Select(t => t.TruckNo + "|" + t.TruckName + "|" + t.BayStr)))
                .ToArray();

        public static SettingsPage OpenSettings(App app)
        {
            Tap(Current(app), "SettingsButton");
            return Assert.IsType<SettingsPage>(Current(app));
        }

        public static void Tap(Page page, string name)
        {
            object control = page.FindByName<object>(name);
            if (control is ImageButton image)
                image.SendClicked();
            else
                ((Button)control).SendClicked();
        }

        public static IEnumerable<Element> Descendants(Element root)
        {
            foreach (Element child in ((IElementController)root).LogicalChildren)
            {
                yield return child;
                foreach (Element inner in Descendants(child))
                    yield return inner;
            }
        }

        public static T Find<T>(Element root, Func<T, bool> match = null) where T : Element =>
            Descendants(root).OfType<T>().First(e => match == null || match(e));

        public static void TapRow(ListView list, int group, int index) => list.NotifyRowTapped(group, index, null);

        /// <summary>The cell of a row; like a platform's list, it asks for the count first.</summary>
        public static Cell CellAt(ListView list, int index)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            Assert.InRange(index, 0, cells.Count - 1);
            return cells[index];
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Timed out waiting for " + what + ". Output:\n" + Output);
                Thread.Sleep(20);
            }
        }

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);

        /// <summary>
        /// Points the app's settings at the server stand-in, as a user would on the settings page.
        /// </summary>
        public static void UseServer(StandInServer server, string password = StandInServer.Password)
        {
            CPGlobals.Settings.ServerAddress = "127.0.0.1";
            CPGlobals.Settings.ServerPort = server.Port;
            CPGlobals.Settings.DatabaseName = StandInServer.Database;
            CPGlobals.Settings.Username = StandInServer.User;
            CPGlobals.Settings.Password = password;
            CPGlobals.CPServer.Reset();
        }

        static readonly System.Reflection.FieldInfo ConnectionField = typeof(CpNetService).GetField("_cpconnection", BindingFlags.NonPublic | BindingFlags.Static);

        public static CPConnection Connection => (CPConnection)ConnectionField.GetValue(null);

        /// <summary>
        /// Tests of the jobs that change server data begin here, behind the licence check. The
        /// stand-in refuses every licence, so StartTransaction (which asks for one) can't open
        /// the transaction. This opens CpNetService's own connection with Initialize and
        /// ReConnect, which check no licence, and leaves the transaction open as a granted
        /// StartTransaction leaves it; the job's own code then runs from there. CanConnect and
        /// MobReConnect close this connection to ask for the licence, so call this after the page
        /// has appeared.
        /// </summary>
        public static void OpenTransactionBehindLicence(StandInServer server)
        {
            UseServer(server);
            string error = "";
            Connection.Initialize("127.0.0.1", server.Port, StandInServer.Database, StandInServer.User, StandInServer.Password);
            Assert.Equal(0, Connection.ReConnect(ref error));
            typeof(CpNetService).GetField("_transaction", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }
    }

    /// <summary>The server stand-in on a free loopback port, over a database file of its own.</summary>
    public sealed class StandInServer : IDisposable
    {
        public const string Database = "trucks";
        public const string User = "loader1";
        public const string Password = "secret";

        readonly string _file = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".db");
        readonly Server.CpServer _server;
        readonly SQLiteConnection _db;

        public StandInServer()
        {
            _server = new Server.CpServer(0, _file, Database, User, Password);
            _db = new SQLiteConnection(_file);
        }

        public int Port => _server.Port;

        public void Execute(string sql, params object[] args) => _db.Execute(sql, args);

        public T Scalar<T>(string sql, params object[] args) => _db.ExecuteScalar<T>(sql, args);

        public void AddTruck(string trkno, string name, string schdte, string loader = "", string bay = "1")
        {
            Execute("INSERT INTO truckm (trkno, name, bay, schdte, loader, arrdate, arrtime, trk_co, driver, instructions, loadnotes) " +
                "VALUES (?, ?, ?, ?, ?, '2026-12-14', '13:30:00', 'Haulers', 'Dan', 'Back in', 'Fragile load')",
                trkno, name, bay, schdte, loader);
        }

        public void AddOrder(string trkno, string orderno, int loadorder = 1)
        {
            Execute("INSERT INTO orders (trkno, orderno, trkdrop, dropname, loadorder, cusnme, shipvia, pullno) VALUES (?, ?, '1', 'Dock', ?, 'Acme', 'Truck', 'P1')",
                trkno, orderno, loadorder);
        }

        public void AddLine(string orderno, int linenumber, string product, double curqty, double shpqty = 0, string dteshp = "")
        {
            Execute("INSERT INTO ordtl1 (orderno, linenumber, product, wantproduct, curqty, shpqty, pltno, pltnme, proddesc, notes, internalnotes, sortfield, dteshp) " +
                "VALUES (?, ?, ?, ?, ?, ?, 'PL1', 'Plant', 'Desc', 'Note', '', ?, ?)",
                orderno, linenumber, product, product, curqty, shpqty, product, dteshp);
        }

        public void Dispose()
        {
            _db.Dispose();
            _server.Dispose();
            File.Delete(_file);
        }
    }
}
