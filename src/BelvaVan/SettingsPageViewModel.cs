/*
 * Backs a settings page for a SQL server connection: address, port, database name, username and
 * password. The constructor reads the five values from CPGlobals.Settings, keeps a saved copy of
 * each and computes one valid flag per field. Each setter writes straight through to
 * CPGlobals.Settings, recomputes its flag and raises notifications for the value, its color, its
 * font attribute and AllValid. CheckForChanges compares the current values with the saved ones to
 * decide what to reset. Cancel writes the saved values back to the settings.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace BelvaVan
{
    /// <summary>
    /// SettingsPageViewModel
    /// </summary>
    public class SettingsPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Names passed here must match the property names exactly, because they are string
        /// literals rather than checked references.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region fields 

        private string _serverAddress;
        private int _serverPort;
        private string _databaseName;
        private string _username;
        private string _password;

        // original settings values 

        string _savedserveraddr;
        /// <summary>
        /// Snapshot taken once in the constructor and never updated, so CheckForChanges and Cancel
        /// always compare against, or restore, the values the page opened with.
        /// </summary>
        int _savedserverport;
        string _saveddatabasename;
        string _savedusername;
        string _savedpassword;

        // the individual valid states 

        private string _invalidcolor = "#E07976";
        /// <summary>
        /// The *Color properties return these hex color strings; an invalid field gets
        /// _invalidcolor and also bold text from its *Attr property.
        /// </summary>
        private string _validcolor = "#82DF43";

        /// <summary>
        /// One flag per field, set only by the Set...Valid methods; AllValid is true only when all
        /// five are true.
        /// </summary>
        private bool _serveraddrvalid;
        private bool _serverportvalid;
        private bool _databasenamevalid;
        private bool _usernamevalid;
        private bool _passwordvalid;

        #endregion

        #region serveraddress 

        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                // An unchanged value returns before anything else, so setting the same text again
                // neither writes the settings nor raises notifications.
                if (_serverAddress == value) return;
                _serverAddress = value;

                // The setting is written at once, before validation, so even an invalid address
                // reaches CPGlobals.Settings until Cancel restores the saved one.
                CPGlobals.Settings.ServerAddress = value;

                SetServerAddrValid();

                OnPropertyChanged("ServerAddress");
                OnPropertyChanged("ServerAddrColor");
                OnPropertyChanged("ServerAddrAttr");
                // AllValid is computed from the flags on each get, so raising it here is enough
                // for bindings to re-read it.
                OnPropertyChanged("AllValid");
            }
        }
        public string ServerAddrColor
        {
            get
            {
                // Color and attribute move together: a valid address shows _validcolor with normal
                // text, and an invalid one shows _invalidcolor in bold.
                if (_serveraddrvalid)
                {
                    return _validcolor;
                }
                else
                {
                    return _invalidcolor;
                }
            }
        }
        public FontAttributes ServerAddrAttr
        {
            get
            {
                if (_serveraddrvalid)
                {
                    return FontAttributes.None;
                }
                else
                {
                    return FontAttributes.Bold;
                }
            }
        }

        #endregion

        #region serverport

        public int ServerPort
        {
            get { return _serverPort; }
            set
            {
                if (_serverPort == value) return;
                _serverPort = value;

                // The port is written straight through, so an out-of-range port such as 1433 is
                // stored even though its flag turns false.
                CPGlobals.Settings.ServerPort = value;

                SetServerPortValid();

                OnPropertyChanged("ServerPort");
                OnPropertyChanged("ServerPortColor");
                OnPropertyChanged("ServerPortAttr");
                OnPropertyChanged("AllValid");
            }
        }
        public string ServerPortColor
        {
            get
            {
                if (_serverportvalid)
                {
                    return _validcolor;
                }
                else
                {
                    return _invalidcolor;
                }
            }
        }
        public FontAttributes ServerPortAttr
        {
            get
            {
                if (_serverportvalid)
                {
                    return FontAttributes.None;
                }
                else
                {
                    return FontAttributes.Bold;
                }
            }
        }

        #endregion

        #region DatabaseName

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                if (_databaseName == value) return;
                _databaseName = value;

                CPGlobals.Settings.DatabaseName = value;

                SetDatabaseNameValid();

                OnPropertyChanged("DatabaseName");
                OnPropertyChanged("DatabaseNameColor");
                OnPropertyChanged("DatabaseNameAttr");
                OnPropertyChanged("AllValid");
            }
        }
        public string DatabaseNameColor
        {
            get
            {
                if (_databasenamevalid)
                {
                    return _validcolor;
                }
                else
                {
                    return _invalidcolor;
                }
            }
        }
        public FontAttributes DatabaseNameAttr
        {
            get
            {
                if (_databasenamevalid)
                {
                    return FontAttributes.None;
                }
                else
                {
                    return FontAttributes.Bold;
                }
            }
        }

        #endregion

        #region username 

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username == value) return;
                _username = value;

                // Unlike the connection fields, each accepted username change also resets
                // CPGlobals.CPServer before the field is validated.
                CPGlobals.Settings.Username = value;

                // everytime this changes, we reset the current status

                CPGlobals.CPServer.Reset();

                SetUserNameValid();

                OnPropertyChanged("Username");
                OnPropertyChanged("UsernameColor");
                OnPropertyChanged("UsernameAttr");
                OnPropertyChanged("AllValid");
            }
        }
        public string UsernameColor
        {
            get
            {
                if (_usernamevalid)
                {
                    return _validcolor;
                }
                else
                {
                    return _invalidcolor;
                }
            }
        }
        public FontAttributes UsernameAttr
        {
            get
            {
                if (_usernamevalid)
                {
                    return FontAttributes.None;
                }
                else
                {
                    return FontAttributes.Bold;
                }
            }
        }

        #endregion

        #region password

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password == value) return;
                _password = value;

                CPGlobals.Settings.Password = value;

                // everytime this changes, we reset the current status

                CPGlobals.CPServer.Reset();

                SetPasswordValid();

                OnPropertyChanged("Password");
                OnPropertyChanged("PasswordColor");
                OnPropertyChanged("PasswordAttr");
                OnPropertyChanged("AllValid");
            }
        }
        public string PasswordColor
        {
            get
            {
                if (_passwordvalid)
                {
                    return _validcolor;
                }
                else
                {
                    return _invalidcolor;
                }
            }
        }
        public FontAttributes PasswordAttr
        {
            get
            {
                if (_passwordvalid)
                {
                    return FontAttributes.None;
                }
                else
                {
                    return FontAttributes.Bold;
                }
            }
        }

        #endregion

        #region property AllValid

        public bool AllValid
        {
            get
            {
                // Each field setter raises AllValid, so it stays in step with the five flags; a
                // valid address, port and database name with an empty password still gives false.
                if (_serveraddrvalid && _serverportvalid
                    && _databasenamevalid && _usernamevalid
                    && _passwordvalid)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion

        #region private

        /// <summary>
        /// constructor 
        /// </summary>
        public SettingsPageViewModel()
        {
            // The fields are assigned directly rather than through the setters, so opening the
            // page neither writes the settings back nor resets CPGlobals.CPServer.
            _serverAddress = CPGlobals.Settings.ServerAddress;
            _serverPort = CPGlobals.Settings.ServerPort;
            _databaseName = CPGlobals.Settings.DatabaseName;
            _username = CPGlobals.Settings.Username;
            _password = CPGlobals.Settings.Password;

            // The saved copies must be taken before any edit, because CheckForChanges and Cancel
            // both depend on them holding the values read here.
            _savedserveraddr = _serverAddress;
            _savedserverport = _serverPort;
            _saveddatabasename = _databaseName;
            _savedusername = _username;
            _savedpassword = _password;

            // The flags are computed here because the setters are bypassed, so colors and AllValid
            // are correct before the first edit.
            SetServerAddrValid();
            SetServerPortValid();
            SetDatabaseNameValid();
            SetUserNameValid();
            SetPasswordValid();
        }

        /// <summary>
        /// SetServerAddrValid
        /// </summary>
        private void SetServerAddrValid()
        {
            // maybe serveraddrvalid is an ipaddress and maybe it's not 

            if (string.IsNullOrEmpty(_serverAddress))
            {
                // A null or empty address is invalid, which also keeps Split from being called on
                // null.
                _serveraddrvalid = false;
                return;
            }

            // it should be
            // mmm.mmm.mmm.mmm
            // there should be 3 periods 

            string[] parts = _serverAddress.Split('.');

            // Exactly four dot-separated parts are required, so a host name with two dots splits
            // into three parts and fails here; TryParse then checks the four parts.
            if (parts.Length != 4)
            {
                _serveraddrvalid = false;
                return;
            }

            // each actual number should be 0 - 255 
            // we'll go with the system function to see if it is correct 

            System.Net.IPAddress ip;
            // TryParse gets the whole string, so a four-part string it cannot read as an address,
            // such as one with a letter in a part, sets the flag false.
            Boolean parsed = System.Net.IPAddress.TryParse(_serverAddress, out ip);

            if (!parsed)
            {
                _serveraddrvalid = false;
                return;
            }

            _serveraddrvalid = true;
        }

        /// <summary>
        /// SetServerPortValid
        /// </summary>
        private void SetServerPortValid()
        {
            // default Sql port is 1433, but you can have multiple instances  
            // on a server with different port 

            // making smallest port 6000 

            string portstr = System.Convert.ToString(_serverPort);

            // The string form of an int is never empty, and any value under 1000 is also under
            // 6000, so the last check alone decides: 1433 and 70000 fail, 6000 passes.
            if (string.IsNullOrEmpty(portstr))
            {
                _serverportvalid = false;
                return;
            }
            if (portstr.Length < 4)
            {
                _serverportvalid = false;
                return;
            }
            // The accepted range is 6000 through 65535 inclusive; 65535 is the largest TCP port
            // number.
            if (_serverPort < 6000 || _serverPort > 65535)
            {
                _serverportvalid = false;
                return;
            }
            _serverportvalid = true;
        }

        /// <summary>
        /// SetDatabaseNameValid
        /// </summary>
        private void SetDatabaseNameValid()
        {
            // right now just check for empty 

            if (string.IsNullOrEmpty(_databaseName))
            {
                // Any non-empty name passes, including one of only spaces, because only null and
                // empty are tested.
                _databasenamevalid = false;
                return;
            }
            // it's ok
            _databasenamevalid = true;
        }

        /// <summary>
        /// SetUserNameValid
        /// </summary>
        private void SetUserNameValid()
        {
            // just check for empty 

            if (string.IsNullOrEmpty(_username))
            {
                _usernamevalid = false;
                return;
            }
            _usernamevalid = true;
        }

        /// <summary>
        /// SetPasswordValid
        /// </summary>
        private void SetPasswordValid()
        {
            // The password follows the same rule as the other text fields: only null or empty
            // fails.
            if (string.IsNullOrEmpty(_password))
            {
                _passwordvalid = false;
                return;
            }
            _passwordvalid = true;
        }

        /// <summary>
        /// CheckForChanges
        /// </summary>
        public void CheckForChanges()
        {
            // A change to the address, port or database name resets the server state and clears
            // the local Truck, Order and OrderItem stores; for example, changing only the port
            // from 6000 to 7000 clears all three. A username or password change alone only resets
            // the server state, without clearing the stores, and the setters have already reset it
            // with each change.
            if (_serverAddress != _savedserveraddr
                || _serverPort != _savedserverport
                || _databaseName != _saveddatabasename)
            {
                // changes in these mean the whole sql server will be reset 

                CPGlobals.CPServer.Reset();

                // and the database will be reset too 

                Repository.TruckDB.Clear();
                Repository.OrderDB.Clear();
                Repository.OrderItemDB.Clear();
                // Returning here skips the username and password check, since the reset above
                // already covers it.
                return;
            }

            // changes in Username or Password also mean change in who we're 
            // attempting to log in with at least 

            if (_username != _savedusername
                || _password != _savedpassword)
            {
                // changes in these mean the whole sql server will be reset 

                CPGlobals.CPServer.Reset();
            }
        }

        /// <summary>
        /// Cancel
        /// </summary>
        public void Cancel()
        {
            // Cancel restores only CPGlobals.Settings; the view-model fields and flags keep the
            // edited values, and any CPGlobals.CPServer.Reset made by the setters stays in effect.
            CPGlobals.Settings.ServerAddress = _savedserveraddr;
            CPGlobals.Settings.ServerPort = _savedserverport;
            CPGlobals.Settings.DatabaseName = _saveddatabasename;
            CPGlobals.Settings.Username = _savedusername;
            CPGlobals.Settings.Password = _savedpassword;
        }
        #endregion 

    }
}
