/*
 * Wraps one shared CPConnection behind a process-wide singleton that callers get from
 * InitializeService, which must run first to supply the server settings. Sql, Query, RunReport,
 * RunProcess and GetSeqFileKey each call Connect, make one request and call Disconnect. Between
 * StartTransaction and StopTransaction, the _transaction flag turns Disconnect into a no-op.
 * Connect goes through MobReConnect, which checks network access, initializes the connection once,
 * reconnects and then asks the server for this device's license through CheckForLicense. State
 * lives in static fields, and failures are reported through LastError, negative return codes and
 * user alerts.
 */
using Acr.UserDialogs;
using Android.OS;
using Plugin.DeviceInfo;
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace NorviRio
{
    public class CpNetService
    {
        static ICPConnectSettings _settings = null;

        static String _lasterror = "";

        static CPConnection _cpconnection = new CPConnection();

        /// <summary>
        /// While true, Disconnect leaves the connection open so several calls share it.
        /// </summary>
        static bool _transaction = false;

        /// <summary>
        /// Cached license result; Authorized or PreRegistered stays valid for 23 hours after
        /// _lastlicensecheck.
        /// </summary>
        static LicenseState _haslicense = LicenseState.NoConnection;

        /// <summary>
        /// MinValue means no license check has been recorded yet; CanConnect tests for this.
        /// </summary>
        static DateTime _lastlicensecheck = DateTime.MinValue;

        /// <summary>
        /// Limits the pre-registration alert to one per 23 hours.
        /// </summary>
        static DateTime _lastRegistrationWarning = DateTime.MinValue;

        static String _devicename = "";

        static String _deviceid = "";

        static ConnectionMessage _connectionmsg = null;

        /// <summary>
        /// Set when an operation finds no network; the connectivity handler then shows a single
        /// "available again" alert and clears it.
        /// </summary>
        static bool _informuserofreconnect = false;

        // Required by "singleton" pattern
        private static readonly CpNetService _instance = new CpNetService();

        private static string _caller = "";

        /// <summary>
        /// Runs once, from the _instance initializer. The static fields above are declared before
        /// _instance, and static initializers run in textual order, so their initial values do not
        /// overwrite what this sets.
        /// </summary>
        private CpNetService()
        {
            _connectionmsg = new ConnectionMessage();
            
            _devicename = CrossDeviceInfo.Current.DeviceName;

            // An empty device name falls back to the model.
            if (_devicename.Length == 0)
            {
                _devicename = CrossDeviceInfo.Current.Model;
            }

            String serial = Build.Serial;
            // An empty or "unknown" Android serial falls back to the plugin's device Id.
            if (serial.Length == 0 || serial == "unknown")
            {
                serial = CrossDeviceInfo.Current.Id;
            }

            _deviceid = serial;
        }

        ~CpNetService()
        {
        }

        public string LastError
        {
            get { return _lasterror; }
        }

        public bool Initialized
        {
            get
            {
                // Reports the state of the underlying connection; this is false until MobReConnect
                // has called Initialize successfully.
                if (_cpconnection == null)
                {
                    return false;
                }

                return _cpconnection.Initialized;
            }
        }

        /// <summary>
        /// Settings are kept in a static field, so a later call replaces them for every holder of
        /// the same instance.
        /// </summary>
        public static CpNetService InitializeService(ICPConnectSettings settings)
        {
            _settings = settings;

            return _instance;
        }

        public CpNetService Connection
        {
            get => _instance;
        }

        /// <summary>
        /// Reading this can change state: a positive result older than 23 hours becomes NotChecked.
        /// For example, a check at 08:00 read at 07:30 the next day is 23.5 hours old and yields
        /// NotChecked.
        /// </summary>
        public LicenseState LicenseState
        {
            get {
                if (_haslicense == LicenseState.NoConnection || _haslicense == LicenseState.NotChecked)
                {
                    return _haslicense;
                }
                TimeSpan timeSinceLastCheck = DateTime.Now - _lastlicensecheck;
                if (timeSinceLastCheck.TotalHours > 23)
                {
                    _haslicense = LicenseState.NotChecked;
                }
                return _haslicense;
            }
        }

        /// <summary>
        /// Subscribes to connectivity changes and broadcasts the current state on
        /// "ConnectionChange" at once, so listeners need not wait for the next change.
        /// </summary>
        public void OnAppWake()
        {
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Unknown)
            {
                MessagingCenter.Send<ConnectionMessage, bool>(_connectionmsg, "ConnectionChange", false);
            }
            else
            {
                MessagingCenter.Send<ConnectionMessage, bool>(_connectionmsg, "ConnectionChange", true);
            }

        }

        /// <summary>
        /// Calls _cpconnection directly rather than Disconnect, so the connection closes even while
        /// a transaction is open.
        /// </summary>
        public void OnAppSleep()
        {
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

            _cpconnection.Disconnect();
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            NetworkAccess access = e.NetworkAccess;
            if (access == NetworkAccess.None || access == NetworkAccess.Unknown)
            {
                MessagingCenter.Send<ConnectionMessage, bool>(_connectionmsg, "ConnectionChange", false);
            }
            else
            {
                MessagingCenter.Send<ConnectionMessage, bool>(_connectionmsg, "ConnectionChange", true);
                if (_informuserofreconnect == true)
                {
                    _informuserofreconnect = false;
                    // The alert is posted to the UI thread, and the flag is cleared first so an
                    // outage produces only one notice.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UserDialogs.Instance.Alert("Internet access is available again.", "FYI");
                    });
                }
            }
        }

        /// <summary>
        /// Returns true at once when already connected. Otherwise it reconnects through
        /// MobReConnect and succeeds only if the result is 0 and the cached license is Authorized
        /// or PreRegistered. On any failure it shows an alert, except for -17 and -16, and calls
        /// Disconnect.
        /// </summary>
        private bool Connect()
        {
            if (_cpconnection != null && _cpconnection.Connected)
            {
                return true;
            }

            if (_settings == null)
            {
                _lasterror = "Internal settings object does not exist. Call support, tell them what you were doing just before you saw this message.";
                UserDialogs.Instance.Alert(_lasterror, "Error!");
                return false;
            }

            int connectresult;
            try
            {
                connectresult = MobReConnect();
            }
            catch (Exception ex)
            {
                _lasterror = "Intialize: Exception thrown by MobReConnect: " + ex.Message;
                cputilities.Log(_lasterror);
                UserDialogs.Instance.Alert(_lasterror, "Error!");
                return false;
            }

            // -17 (no network) and -16 (settings or Initialize failure) close the connection
            // without a further alert here; MobReConnect already alerts for the missing-network
            // and missing-settings cases.
            if (connectresult == -17 || connectresult == -16)
            {
                Disconnect();
                return false;
            }

            if (connectresult == -22)
            {
                _lasterror = "This device is not authorized.";
                cputilities.Log(_lasterror);
                UserDialogs.Instance.Alert(_lasterror, "Error!");
                Disconnect();
                return false;
            }

            // An error text set by MobReConnect is preferred; otherwise the raw code is shown.
            if (connectresult != 0)
            {
                if (_lasterror.Length > 0)
                {
                    cputilities.Log( _lasterror);
                    UserDialogs.Instance.Alert(_lasterror, "Error!");
                }
                else
                {
                    _lasterror = "MobReConnect returned unrecognized error code: " + Convert.ToString(connectresult);
                    cputilities.Log(_lasterror);
                    UserDialogs.Instance.Alert(_lasterror, "Error!");
                }

                Disconnect();
                return false;
            }

            if (_haslicense == LicenseState.Authorized || _haslicense == LicenseState.PreRegistered)
            {
                return true;
            }

            Disconnect();

            return false;
        }

        /// <summary>
        /// Return codes: 0 means connected and licensed, -17 no network, -16 settings or Initialize
        /// failure, -23 an exception in ReConnect or CheckForLicense, and -22 unlicensed. Any other
        /// nonzero ReConnect code is passed through with the server text in LastError.
        /// </summary>
        public int MobReConnect()
        {
            _lasterror = "";

            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Unknown)
            {
                _lasterror = "Internet is not available at the moment. We'll let you know when you have connectivity again.";
                // The no-network alert is shown only once until connectivity returns.
                if (_informuserofreconnect == false)
                {
                    UserDialogs.Instance.Alert(_lasterror, "Error!");
                    _informuserofreconnect = true;
                }
                return -17;
            }


            if (_settings == null)
            {
                _lasterror = "Internal settings object does not exist. Call support, tell them what you did just before you saw this message.";
                UserDialogs.Instance.Alert(_lasterror, "Error!");
                return -16;
            }

            // An open connection is dropped first, so every call makes a fresh ReConnect.
            if (_cpconnection.Connected)
            {
                _cpconnection.Disconnect();
            }

            // Initialize runs only while the connection is not yet initialized; later calls skip
            // straight to ReConnect.
            if (!_cpconnection.Initialized)
            {
                int initResult = -1;
                try
                {
                    initResult = _cpconnection.Initialize(_settings.ServerAddress, _settings.ServerPort, _settings.DatabaseName,
                                         _settings.Username, _settings.Password);
                }
                catch (Exception ex)
                {
                    _lasterror = "MobReConnect: Exception thrown by Initialize: " + ex.Message;
                    cputilities.Log(_lasterror);
                    return -16;
                }


                if (initResult != 0)
                {
                    _lasterror = "Intialize returned " + Convert.ToString(initResult);
                    return -16;
                }
            }

            string retval = "";
            int rc = -1;
            try
            {
                rc = _cpconnection.ReConnect(ref retval);
            }
            catch (Exception ex)
            {
                _lasterror = "MobReConnect: Exception thrown by ReConnect: " + ex.Message;
                cputilities.Log(_lasterror);
                return -23;
            }


            if (rc != 0)
            {
                _lasterror = retval;
                cputilities.Log(_lasterror);
                return rc;
            }

            LicenseState license = LicenseState.NoLicense;

            try
            {
                license = CheckForLicense();
            }
            catch (Exception ex)
            {
                _lasterror = "MobReConnect: Exception thrown by CheckForLicense: " + ex.Message;
                cputilities.Log(_lasterror);
                return -23;
            }

            // CheckForLicense returns the value it stored in _haslicense, which Connect later
            // tests.
            if (license == LicenseState.Authorized || license == LicenseState.PreRegistered)
            {
                return 0;
            }

            Disconnect();
            return -22;
        }

        /// <summary>
        /// Does nothing while a transaction is open, which lets the per-operation methods stay
        /// connected between StartTransaction and StopTransaction.
        /// </summary>
        public void Disconnect()
        {
            if (_transaction)
            {
                return;
            }
            _cpconnection.Disconnect();
        }

        /// <summary>
        /// Resets the connection if it was initialized, and always forces a new license check.
        /// </summary>
        public void Reset()
        {
            if (_cpconnection != null)
            {
                if (_cpconnection.Initialized)
                {
                    _cpconnection.Reset();
                }
                _haslicense = LicenseState.NotChecked;
            }
        }

        /// <summary>
        /// Returns a cached Authorized or PreRegistered result for up to 23 hours. Otherwise it
        /// runs the "mob_getlicense" report in module "cl" with this device's details and maps the
        /// reply's prefix to a state, stores it in _haslicense and returns it.
        /// </summary>
        static LicenseState CheckForLicense()
        {
            TimeSpan timeSinceLastCheck = DateTime.Now - _lastlicensecheck;
            if (timeSinceLastCheck.TotalHours > 23)
            {
                _haslicense = LicenseState.NotChecked;
            }
            
            if (_haslicense == LicenseState.Authorized || _haslicense == LicenseState.PreRegistered)
            {
                return _haslicense;
            }
        
            cputilities.Log("CheckForLicense - START");
            // With no open connection the state becomes NotChecked and the check time is left
            // alone, so the next call tries again.
            if (false == _cpconnection.Connected)
            {
                _lasterror = "CheckForLicense: Not connected to server, cannot check for license.";
                cputilities.Log(_lasterror);
                _haslicense = LicenseState.NotChecked;
                return LicenseState.NotChecked;
            }
            _lasterror = "";


            Dictionary<string, string> paramMap = new Dictionary<string, string>();
            paramMap["DEVICEID"] = _deviceid;
            paramMap["DEVICENAME"] = _devicename;
            paramMap["APPNAME"] = _settings.AppName;
            paramMap["USERNAME"] = _settings.Username;
            paramMap["CPWRITER"] = "1";

            string results = "";
            try
            {
                results = _cpconnection.RunShortReport("cl", "mob_getlicense", "", paramMap);
            }
            catch (Exception ex)
            {
                _lasterror = "CheckForLicense: Exception thrown by RunShortReport(mob_getlicense): " + ex.Message;
                cputilities.Log(_lasterror);
                _haslicense = LicenseState.NoLicense;
                // A failed request still counts as a check, recording NoLicense with the current
                // time.
                _lastlicensecheck = DateTime.Now;
                return _haslicense;
            }

            // The timestamp is updated even for an empty reply, which leaves the state NotChecked.
            _lastlicensecheck = DateTime.Now;

            if (String.IsNullOrEmpty(results))
            {
                _haslicense = LicenseState.NotChecked;
            }
            else if (results.StartsWith("Pre-Registered"))
            {
                TimeSpan timespan = DateTime.Now - _lastRegistrationWarning;

                if (timespan.TotalHours > 23)
                {
                    _lastRegistrationWarning = DateTime.Now;
                    UserDialogs.Instance.Alert("This device is pre-registered. Please complete registration in the Mobile Licensing program in the desktop application.", "Warning!");
                }
                _haslicense = LicenseState.PreRegistered;
            }
            else if (results.StartsWith("Device not found -- adding"))
            {
                _haslicense = LicenseState.PreRegistered;
            }
            else if (results.StartsWith("Success"))
            {
                // This device has a license previously activated.
                _haslicense = LicenseState.Authorized;
            }
            else if (results.StartsWith("ERROR"))
            {
                // The server's error text becomes LastError.
                _haslicense = LicenseState.Error;
                _lasterror = results;
            }
            else
            {
                _haslicense = LicenseState.NoLicense;
            }

            cputilities.Log("CheckForLicense - END");
            return _haslicense;
        }

        /// <summary>
        /// Checks whether a licensed connection is possible and leaves no connection open. It
        /// returns 0 when licensed, -17 with no network, -22 when unlicensed, -23 on an exception,
        /// or the failing MobReConnect code.
        /// </summary>
        public int CanConnect()
        {
            _lasterror = "";

            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Unknown)
            {
                _lasterror = "Internet is not available at the moment. We'll let you know when you have connectivity again.";
                // This sets the reconnect flag without an alert, so the user is still told when
                // access returns.
                _informuserofreconnect = true;
                return -17;
            }

            TimeSpan timeSinceLastCheck = DateTime.Now - _lastlicensecheck;
            // Once a check has been recorded, a state of NoConnection returns -22 without
            // contacting the server.
            if (_lastlicensecheck > DateTime.MinValue)
            {
                if (_haslicense == LicenseState.NoConnection)
                {
                    return -22;
                }
            }

            if (timeSinceLastCheck.TotalHours > 23)
            {
                _haslicense = LicenseState.NotChecked;
            }

            // Error and PreRegistered states skip the server call; Error then falls through to
            // -22.
            if (_haslicense == LicenseState.NoConnection || _haslicense == LicenseState.NotChecked || _haslicense == LicenseState.NoLicense)
            {
                String results = "";
                int mobconnectRC = -1;
                try
                {
                    mobconnectRC = MobReConnect();
                }
                catch (Exception ex)
                {
                    _lasterror = "Unable to connect to server: " + ex.Message;
                    cputilities.Log(_lasterror);
                    Disconnect();
                    return -23;
                }

                if (mobconnectRC != 0)
                {
                    _lasterror = results;
                    cputilities.Log(_lasterror);
                    return mobconnectRC;
                }


                LicenseState license = LicenseState.NoLicense;
                try
                {
                    // MobReConnect has just checked the license, so this normally returns the
                    // cached result without a second request.
                    license = CheckForLicense();
                }
                catch (Exception ex)
                {
                    _lasterror = "Exception thrown by CheckForLicense: " + ex.Message;
                    cputilities.Log(_lasterror);
                    Disconnect();
                    return -23;
                }
                Disconnect();
            }

            if (_haslicense == LicenseState.PreRegistered || _haslicense == LicenseState.Authorized)
            {
                return 0;
            }

            return -22;
        }

        /// <summary>
        /// Full connectivity test used with the settings screen, so InitializeService must have
        /// supplied settings first. It returns -1 for missing settings or a failed Connect, -17
        /// with no network, the GetServerInfo code when that fails, 0 when licensed and -23
        /// otherwise.
        /// </summary>
        public int TestConnection()
        {
            _lasterror = "";

            cputilities.Log("TestConnection - START");

            if (_settings.ServerAddress == null || _settings.DatabaseName == null ||
                _settings.ServerAddress.Length == 0 || _settings.DatabaseName.Length == 0)
            {
                _lasterror = "Please set the Server Address and Database Name in options.";
                cputilities.Log("TestConnection - Settings Error");
                return -1;
            }

            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Unknown)
            {
                _lasterror = "Internet is not available at the moment. We'll let you know when you have connectivity again.";
                if (_informuserofreconnect == false)
                {
                    _informuserofreconnect = true;
                }
                return -17;
            }

            // Connect shows its own alert and sets LastError, which is logged here.
            if (!_instance.Connect())
            {
                cputilities.Log(_lasterror);
                return -1;
            }

            string retval = "";
            try
            {
                int infoRC = _cpconnection.GetServerInfo(ref retval);
                if (infoRC != 0)
                {
                    _lasterror = retval;
                    return infoRC;
                }
            }
            catch (Exception ex)
            {
                _lasterror = "TestConnection: Exception thrown by GetServerInfo: " + ex.Message;
                cputilities.Log(_lasterror);
                Disconnect();
                return -23;
            }

            try
            {
                // The result is read from _haslicense below rather than from this local.
                LicenseState license = CheckForLicense();
            }
            catch (Exception ex)
            {
                _lasterror = "TestConnection: Exception thrown by CheckForLicense: " + ex.Message;
                cputilities.Log(_lasterror);
                Disconnect();
                return -23;
            }

            cputilities.Log("TestConnection - END");
            
            Disconnect();

            if (_haslicense == LicenseState.Authorized || _haslicense == LicenseState.PreRegistered)
            {
                return 0;
            }

            // NoLicense with no message gets a generic one; other states keep whatever error text
            // is already set.
            if (_haslicense == LicenseState.NoLicense && _lasterror.Length == 0)
            {
                _lasterror = "TestConnection: Unknown error while getting a license.";
            }

            cputilities.Log(_lasterror);
            return -23;
        }

        /// <summary>
        /// Returns null when no connection can be made; otherwise it returns the server's key and
        /// then disconnects, unless a transaction is open.
        /// </summary>
        public string GetSeqFileKey( string key) {
	        _lasterror = "";
            if (!Connect())
            {
                return null;
            }
	        string fileid = _cpconnection.GetSeqFileKey(key);

	        Disconnect();

	        return fileid;
        }

        int _sql(String stmt) {
	        if (!_cpconnection.Connected) {
		        _lasterror = "Not connected to the server.";
		        return -21;
            }

	        int rc = _cpconnection.Sql(stmt);
	        if (rc <= 0) {
		        _lasterror = _cpconnection.ErrorMessage;
	        }

	        return rc;
        }

        public int Sql(String stmt) {
	        _lasterror = "";

            if (!Connect())
            {
                _lasterror = "Not connected to the server.";
                return -21;
            }

	        int rc = _cpconnection.Sql(stmt);
	        // A return of zero or less is treated as failure and copies the connection's error
	        // message; a positive value is returned as is.
	        if (rc <= 0) {
		        _lasterror = _cpconnection.ErrorMessage;
	        }


            Disconnect();

            return rc;
        }

        ReportResult _runReport(String module, String reportname, String parameters, Dictionary<string, string> paramMap)
        {
            _lasterror = "";
            if (!_cpconnection.Connected)
            {
                _lasterror = "Not connected to the server.";
                return new ReportResult(_lasterror);
            }

            ReportResult rptresult = _cpconnection.RunReport(module, reportname, parameters, paramMap);

            return rptresult;
        }

        /// <summary>
        /// On connection failure this returns a ReportResult built from the error text rather than
        /// null.
        /// </summary>
        public ReportResult RunReport(String module, String reportname, String parameters, Dictionary<string, string> paramMap)
        {
	        _lasterror = "";
            if (!Connect())
            {
                _lasterror = "Not connected to the server.";
                return new ReportResult(_lasterror);
            }

            ReportResult rptresult = _cpconnection.RunReport(module, reportname, parameters, paramMap);


            Disconnect();

            return rptresult;
        }

        public ProcessResult RunProcess(String cmdline)
        {
            _lasterror = "";
            if (!Connect())
            {
                _lasterror = "Not connected to the server.";
                return new ProcessResult(_lasterror);
            }

            // Disconnect after the call keeps one request per connection outside a transaction.
            ProcessResult results = _cpconnection.RunProcess(cmdline);

            Disconnect();

            return results;
        }


        CP_RESULT _query(String stmt) {
	        if (!_cpconnection.Connected)
            {
		        _lasterror = "Not connected to the server.";
		        return new CP_RESULT(_lasterror);
            }

	        CP_RESULT queryresult = _cpconnection.Query( stmt);

	        return queryresult;
        }

        /// <summary>
        /// Like RunReport, connection failure yields a CP_RESULT carrying the error text.
        /// </summary>
        public CP_RESULT Query(String stmt)
        {
            _lasterror = "";
            if (!Connect())
            {
                _lasterror = "Not connected to the server.";
                return new CP_RESULT(_lasterror);
            }

            CP_RESULT queryresult = _cpconnection.Query(stmt);


            Disconnect();

            return queryresult;
        }

        /// <summary>
        /// If already connected, returns true at once; the connection is kept open until
        /// StopTransaction either way.
        /// </summary>
        public bool StartTransaction(string caller = "unknown")
        {
            _lasterror = "";
            _caller = caller;

            if (_cpconnection != null && _cpconnection.Connected)
            {
                _transaction = true;
                return true;
            }

            bool rc = Connect();
            if (rc == true)
            {
                // The flag is set only on success, so a failed start leaves Disconnect working
                // normally.
                _transaction = true;
            }

            return rc;
        }

        public void StopTransaction()
        {
            _lasterror = "";
            // The flag must be cleared before Disconnect, which returns early while it is set.
            _transaction = false;
            _caller = "";
            Disconnect();
        }

    }
}
