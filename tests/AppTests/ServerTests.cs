using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelvaVan;
using NorviRio;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static AppTests.Harness;

namespace AppTests
{
    /// <summary>The app against the server stand-in: connecting, the licence, the protocol calls.</summary>
    public class ServerTests
    {
        /// <summary>
        /// The button is found by its text.
        /// </summary>
        static void TestConnection(SettingsPage page) => Find<Button>(page, b => b.Text == "Test Connection").SendClicked();

        [Fact]
        public void TestConnection_LogsOnButTheLicenceIsRefused_WrongPasswordAndNoServerSayWhy()
        {
            // The credentials match, so the logon succeeds and only the licence check fails.
            var server = new StandInServer();
            App app = Start();
            SettingsPage page = OpenSettings(app);
            var entries = Descendants(page).OfType<ExtendedEntryField>().ToArray();
            entries[0].Text = "127.0.0.1";
            entries[1].Text = server.Port.ToString();
            entries[2].Text = StandInServer.Database;
            entries[3].Text = StandInServer.User;
            entries[4].Text = StandInServer.Password;

            TestConnection(page);
            Assert.Contains("[Error!] This device is not licensed.", Output);
            Assert.Equal(LicenseState.NoLicense, CPGlobals.CPServer.LicenseState);

            entries[4].Text = "wrong";
            TestConnection(page);
            Assert.Contains("[Error!] Wrong password for user 'loader1'.", Output);

            // Disposing the server closes its port, so the third attempt cannot connect at all.
            server.Dispose();
            entries[4].Text = StandInServer.Password;
            TestConnection(page);
            Assert.Contains("[Error!] ReConnect: BeginConnect failed. Unable to connect to server.", Output);
        }

        [Fact]
        public void LicenceRefused_DownloadStaysDisabledAndTheTransactionIsNotAuthorized()
        {
            using var server = new StandInServer();
            server.AddTruck("T1", "Server truck", "2026-12-14");
            App app = Start();
            // A local truck that a refused download must leave untouched.
            Repository.TruckDB.SaveTruck(new Truck { TruckNo = "L1", TruckName = "Local", SchedDate = DateTime.Today });
            UseServer(server);
            Reappear(app);

            Assert.False(Current(app).FindByName<ImageButton>("DownloadButton").IsEnabled);
            // CanConnect answers -22 here, a different code from the -17 seen with no network.
            Assert.Equal(-22, CPGlobals.CPServer.CanConnect());

            // The background download step, called directly, must fail and keep "L1" as the only
            // truck.
            Assert.Equal(false, Call(Current(app), "downloadtouchup2_BG"));
            Assert.Contains("[Error!] This device is not authorized.", Output);
            Assert.Equal("L1", Repository.TruckDB.GetAllTrucks().Single().TruckNo);
        }

        [Fact]
        public void NetworkDropDisablesDownload_TestConnectionOffline_ReturnIsAnnouncedOnce()
        {
            using var server = new StandInServer();
            App app = Start();
            UseServer(server);
            app.SendSleep();
            app.SendResume();
            // The view model is taken after the resume, and its property changes are recorded from
            // then on.
            var list = (A1_TruckListPageViewModel)Current(app).BindingContext;
            var raised = new List<string>();
            list.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // Dropping the network must raise IsNetworkAvailable and disable download.
            Connectivity.NetworkAccess = NetworkAccess.None;
            Assert.Contains(nameof(list.IsNetworkAvailable), raised);
            Assert.False(Current(app).FindByName<ImageButton>("DownloadButton").IsEnabled);
            Assert.Equal(-17, CPGlobals.CPServer.CanConnect());

            TestConnectionOffline(app);
            // Two returns with a drop between must produce only one "available again" line in the
            // whole output.
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            Connectivity.NetworkAccess = NetworkAccess.None;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            Assert.Single(Output.Split('\n'), l => l == "[FYI] Internet access is available again.");
            app.SendSleep();
        }

        static void TestConnectionOffline(App app)
        {
            TestConnection(OpenSettings(app));
            Assert.Contains("[Error!] Internet is not available at the moment. We'll let you know when you have connectivity again.", Output);
        }

        /// <summary>
        /// Connects through CPConnection alone, with no app; ReConnect answers 0 on success.
        /// </summary>
        static CPConnection Open(StandInServer server)
        {
            var connection = new CPConnection();
            connection.Initialize("127.0.0.1", server.Port, StandInServer.Database, StandInServer.User, StandInServer.Password);
            string error = "";
            Assert.Equal(0, connection.ReConnect(ref error));
            return connection;
        }

        static StandInServer Loaded()
        {
            var server = new StandInServer();
            server.AddTruck("T1", "First", "2026-12-14", loader: "bob");
            server.AddOrder("T1", "O1");
            server.AddLine("O1", 11, "Widget", 12.5, dteshp: "14/12/26");
            return server;
        }

        [Fact]
        public void ProtocolCalls_QuerySqlReportsProcessKeysAndReconnect()
        {
            using var server = Loaded();
            CPConnection connection = Open(server);
            // Under de-DE the decimal separator is a comma, so reading 12.5 here shows that
            // parsing does not follow the current culture.
            using var region = UseRegion("de-DE");

            CP_RESULT lines = connection.Query("SELECT product, linenumber, curqty, dteshp FROM ordtl1");
            Assert.Equal("", lines.ErrorMessage);
            Assert.Equal(new[] { FieldType.ftString, FieldType.ftInteger, FieldType.ftFloat, FieldType.ftDate }, lines.FieldTypes);
            var row = lines.FieldValues.Rows[0];
            Assert.Equal(("Widget", 11, 12.5, new DateTime(2026, 12, 14)), ((string)row["product"], (int)row["linenumber"], (double)row["curqty"], (DateTime)row["dteshp"]));

            // Sql answers the affected row count, and the server is read back directly to confirm.
            Assert.Equal(1, connection.Sql("UPDATE `truckm` SET `bay`='9' WHERE `trkno`='T1';"));
            Assert.Equal("9", server.Scalar<string>("SELECT bay FROM truckm WHERE trkno = ?", "T1"));
            Assert.Contains("no such column: nope", connection.Query("SELECT nope FROM truckm").ErrorMessage);
            // A failing statement answers -4 and leaves the text in ErrorMessage.
            Assert.Equal(-4, connection.Sql("UPDATE `nothere` SET `x`=1;"));
            Assert.Contains("no such table: nothere", connection.ErrorMessage);

            ReportResult report = connection.RunReport("cl", "mob_gettrucks", "", new Dictionary<string, string> { ["CPWRITER"] = "1" });
            Assert.Equal("", report.ErrorMessage);
            // The report's tables come back in this order.
            Assert.Equal(new[] { "trucks", "drops", "orderitems" }, report.TableList.Select(t => t.TableName));
            Assert.Equal("bob", report.GetTable("trucks").FieldValues.Rows[0]["loader"]);
            Assert.Equal(("T1", 12.5), ((string)report.GetTable("orderitems").FieldValues.Rows[0]["trkno"], (double)report.GetTable("orderitems").FieldValues.Rows[0]["curqty"]));

            string licence = connection.RunShortReport("cl", "mob_getlicense", "", new Dictionary<string, string> { ["DEVICEID"] = "x" });
            // This device is refused, so the licence answer must not begin with any of the
            // accepted replies.
            Assert.False(new[] { "Success", "Pre-Registered", "Device not found -- adding" }.Any(licence.StartsWith), licence);

            // Exit status, stdout and stderr are reported separately.
            ProcessResult process = connection.RunProcess("echo out; echo err >&2; exit 3");
            Assert.Equal((3, "out\n", "err\n"), (process.Status, process.Stdout, process.Stderr));

            // Keys count per name: "inv" gives 1 then 2, while "po" starts its own count at 1.
            Assert.Equal(new[] { "1", "2", "1" }, new[] { connection.GetSeqFileKey("inv"), connection.GetSeqFileKey("inv"), connection.GetSeqFileKey("po") });
            string error = "";
            Assert.Equal(0, connection.TestP(ref error));

            // The same object can reconnect after Disconnect.
            connection.Disconnect();
            Assert.False(connection.Connected);
            Assert.Equal(0, connection.ReConnect(ref error));
            Assert.Equal(0, connection.TestP(ref error));
            connection.Disconnect();
        }

        [Fact]
        public void Report_ReadsTheSameCompressedOrNot_AndAnUnknownScriptIsAnErrorHeader()
        {
            using var server = Loaded();
            CPConnection connection = Open(server);
            var parameters = new Dictionary<string, string>();
            Assert.Equal(1, connection.RunReport("cl", "mob_gettrucks", "", parameters).GetTable("drops").RowCount);
            Assert.StartsWith("ERROR: Unknown report script 'nosuch'", connection.RunReport("cl", "nosuch", "", parameters).ErrorMessage);

            // The same report is read again after reconnecting with Compression 0 and must give
            // the same row count.
            connection.Compression = 0;
            string error = "";
            Assert.Equal(0, connection.ReConnect(ref error));
            Assert.Equal(1, connection.RunReport("cl", "mob_gettrucks", "", parameters).GetTable("drops").RowCount);
            connection.Disconnect();
        }

        [Fact]
        public void LogOn_NamesAWrongUserOrDatabase()
        {
            using var server = new StandInServer();
            var connection = new CPConnection();
            string error = "";
            connection.Initialize("127.0.0.1", server.Port, StandInServer.Database, "nobody", StandInServer.Password);
            // A logon failure answers -4 and names the user or database in the error.
            Assert.Equal(-4, connection.ReConnect(ref error));
            Assert.Equal("Unknown user 'nobody'.", error);
            connection.Initialize("127.0.0.1", server.Port, "other", StandInServer.User, StandInServer.Password);
            error = "";
            Assert.Equal(-4, connection.ReConnect(ref error));
            Assert.Equal("Unknown database 'other'.", error);

            // Unset or reset settings are named, not a crash.
            Assert.Equal("RunReport: Please configure settings. They are required to download data.",
                new CPConnection().RunReport("cl", "mob_gettrucks", "", new Dictionary<string, string>()).ErrorMessage);
            // After Reset, a call must report the missing settings instead of throwing.
            connection.Reset();
            Assert.Equal("RunProcess: Please configure settings. They are required to download data.", connection.RunProcess("true").ErrorMessage);
        }

        /// <summary>
        /// A port that passes the app's bytes to the server, and gives each of the server's
        /// answers back in two pieces, the first of two bytes, as a slow network may.
        /// </summary>
        static int Trickle(StandInServer server)
        {
            // Port 0 lets the system pick a free port, which is read back at the end.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using TcpClient app = listener.AcceptTcpClient(), upstream = new TcpClient("127.0.0.1", server.Port);
                // Only one connection is accepted.
                listener.Stop();
                // NoDelay makes the two-byte piece go out on its own instead of merging with the
                // rest.
                app.NoDelay = true;
                // The app's bytes go to the server unchanged on a separate task.
                Task.Run(() => app.GetStream().CopyTo(upstream.GetStream()));
                var buffer = new byte[65536];
                for (int n; (n = upstream.GetStream().Read(buffer, 0, buffer.Length)) > 0;)
                {
                    // A 100-byte answer arrives as 2 then 98 bytes, 20 ms apart; a 1-byte read
                    // goes as 1 then 0.
                    app.GetStream().Write(buffer, 0, Math.Min(2, n));
                    Thread.Sleep(20);
                    app.GetStream().Write(buffer, Math.Min(2, n), n - Math.Min(2, n));
                }
            });
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void Receive_AnAnswerWhoseHeaderArrivesInPiecesReadsTheSame()
        {
            using var server = Loaded();
            var connection = new CPConnection();
            connection.Initialize("127.0.0.1", Trickle(server), StandInServer.Database, StandInServer.User, StandInServer.Password);
            string error = "";
            Assert.Equal(0, connection.ReConnect(ref error));
            Assert.Equal("Widget", connection.Query("SELECT product FROM ordtl1").FieldValues.Rows[0]["product"]);
            connection.Disconnect();
        }

        static PacketParser Parser(string text) => new PacketParser(Encoding.ASCII.GetBytes(text).ToList());

        [Fact]
        public void ParseReport_ErrorHeaderExtraDataAndTypedEmptyValues()
        {
            var report = new ReportResult();
            // An answer starting with "ERROR:" is returned as the error text, without its newline.
            Assert.Equal("ERROR: no such report", report.ParseReport(Parser("ERROR: no such report\n")));

            report = new ReportResult();
            // Header "t^a" declares one field, but the row "t^1^2^" carries two values.
            Assert.Equal("ParseReport: Additional data found on the end of a row.", report.ParseReport(Parser("t^a\n\nt^1^2^\n")));

            report = new ReportResult();
            // An empty INT reads as 0 and an empty DATE as DateTime.MinValue; each row ends with
            // "^".
            Assert.Equal("", report.ParseReport(Parser("t^n<INT>^d<DATE>^s\n\nt^^^x^\nt^4^2026-12-14^^\n")));
            CP_RESULT table = report.GetTable("t");
            Assert.Equal(2, table.RowCount);
            Assert.Equal((0, DateTime.MinValue, "x"), ((int)table.FieldValues.Rows[0]["n"], (DateTime)table.FieldValues.Rows[0]["d"], (string)table.FieldValues.Rows[0]["s"]));
            Assert.Equal(4, table.FieldValues.Rows[1]["n"]);
        }

        [Fact]
        public void PacketParser_ErrorAnswersAndReadsPastTheEnd()
        {
            // An error packet is a four-byte id in host byte order followed by zero-terminated
            // text.
            var error = new List<byte>(BitConverter.GetBytes(12));
            error.AddRange(Encoding.ASCII.GetBytes("Bad thing\0"));
            var parser = new PacketParser(error);
            Assert.Equal("Bad thing", parser.ParseError());
            Assert.Equal(12, parser.ErrorId);
            // Past the end, get_string gives null but get_int throws.
            Assert.Null(parser.get_string());
            Assert.ThrowsAny<Exception>(() => parser.get_int());
            // An empty packet still yields non-empty error text.
            Assert.NotEmpty(new PacketParser(new List<byte>()).ParseError());
        }

        [Fact]
        public void GetField_ReadsNameTypeSizeAndLabel()
        {
            var result = new CP_RESULT();
            // With INT, the 8 is read into displaylabel, not size.
            FieldInfo qty = result.GetField("qty<INT,8>");
            Assert.Equal(("qty", FieldType.ftInteger, "8"), (qty.fieldname, qty.fieldtype, qty.displaylabel));
            // A space before the type name is accepted.
            FieldInfo desc = result.GetField("desc< STRING,40,Description>");
            Assert.Equal(("desc", FieldType.ftString, (short)40, "Description"), (desc.fieldname, desc.fieldtype, desc.size, desc.displaylabel));
            Assert.Equal(FieldType.ftCurrency, result.GetField("amt<MONEY>").fieldtype);
            Assert.Equal(FieldType.ftString, result.GetField("plain").fieldtype);
            // An unknown type or an unclosed "<" gives an empty field name; an unknown type also
            // sets ErrorMessage.
            Assert.Equal("", result.GetField("bad<NUMBER>").fieldname);
            Assert.StartsWith("Invalid field type specified 'NUMBER'", result.ErrorMessage);
            Assert.Equal("", result.GetField("open<INT").fieldname);
        }

        [Fact]
        public void Utilities_ParamsConversionsAndEmail()
        {
            // Keys are upper-cased and kept in insertion order; values are form-encoded (space to
            // "+", "%" to "%25"); every pair ends with "&".
            Assert.Equal("B=x+y&A=5%25&", cputilities.GetParams(new Dictionary<string, string> { ["b"] = "x y", ["a"] = "5%" }));
            Assert.Equal("K=a%2Cb%26c&", cputilities.GetParams(new Dictionary<string, string> { ["k"] = "a,b&c" }));
            // Empty or null text converts to zero or false.
            Assert.Equal((0, 0.0, 0f, false), (cputilities.StringToInt(""), cputilities.StringToDouble(null), cputilities.StringToFloat(""), cputilities.StringToBool("")));
            Assert.Equal((42, 2.5, true), (cputilities.StringToInt("42"), cputilities.StringToDouble("2.5"), cputilities.StringToBool("True")));
            // Non-numeric text throws rather than giving 0.
            Assert.Throws<FormatException>(() => cputilities.StringToInt("4x"));

            // Upper case is accepted; a double dot, a leading dot or a domain with no dot are
            // rejected.
            Assert.True(Validator.EmailIsValid("Loader.One@Example.com"));
            Assert.False(Validator.EmailIsValid("loader..one@example.com"));
            Assert.False(Validator.EmailIsValid(".loader@example.com"));
            Assert.False(Validator.EmailIsValid("loader@example"));
        }
    }
}
