/*
 * Keeps app-wide state in a static class and persists connection settings for the NorviRio
 * service. CPGlobals holds the current server object, the settings object, the display type and
 * call counters, all set by callers, and plays feedback sounds through Android APIs. CPSettings
 * reads and writes each connection value straight to the Plugin.Settings store on every access, so
 * values survive restarts and all instances see the same data. IsSetup tells whether every value
 * has been filled in.
 */
using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Acr.UserDialogs;
using Android.Media;
using Android.Views;
using Plugin.CurrentActivity;

namespace BelvaVan
{
    public static class CPGlobals
    {
        private static NorviRio.CpNetService _server;
        private static CPSettings _settings;
        /// <summary>
        /// Created on the first Beep and reused after that.
        /// </summary>
        private static ToneGenerator _tg;

        public const string AppName = "TRKS";
        static CPGlobals()
        {
        }
 
        public static string DisplayType { get; set; }

        public static NorviRio.CpNetService CPServer
        {
            get { return _server; }
            set { _server = value; }
        }

        public static int ConnectCount { get; set; }
        public static int DisconnectCount { get; set; }
        public static int ServerCallCount { get; set; }

        public static CPSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public static void Beep()
        {
            if (_tg == null)
            {
                // Plays on the notification stream at volume 100, the top of ToneGenerator's 0 to
                // 100 range.
                _tg = new ToneGenerator(Android.Media.Stream.Notification, 100);
            }

            if (_tg != null)
            {
                // Plays the acknowledge tone for 200 milliseconds.
                _tg.StartTone(Tone.PropAck, 200);
            }
        }

        public static void Click()
        {
 
            // Needs CrossCurrentActivity to be tracking a current activity; the click sound is
            // played through the root content view of that activity.
            var activity = CrossCurrentActivity.Current.Activity;
            var root = activity.FindViewById<View>(Android.Resource.Id.Content);
            root.PlaySoundEffect(SoundEffects.Click);

        }
    }

    public class CPSettings : NorviRio.ICPConnectSettings
    {
        #region Setting Constants
        private const string ServerAddressKey = "ServerAddress";
        private static readonly string ServerAddressDefault = string.Empty;

        private const string ServerPortKey = "ServerPort";
        private static readonly int ServerPortDefault = 6315;

        private const string DatabaseNameKey = "DatabaseName";
        private static readonly string DatabaseNameDefault = string.Empty;

        private const string UsernameKey = "Username";
        private static readonly string UsernameDefault = string.Empty;

        private const string PasswordKey = "Password";
        private static readonly string PasswordDefault = string.Empty;

        private static string _appname;
        #endregion


        /// <summary>
        /// Resolved on each access instead of being kept in a field.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        public bool IsSetup {
            get
            {
                // A key never written returns its default, and the empty defaults fail this check,
                // so a fresh install is not set up until all four strings are saved; the port
                // default of 6315 already passes.
                if (ServerAddress != "" && ServerPort > 0 &&
                    DatabaseName != "" && Username != "" && Password != "")
                {
                    return true;
                }

                return false;
            }
        }

        public string ServerAddress {
            get
            {
                return AppSettings.GetValueOrDefault(ServerAddressKey, ServerAddressDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(ServerAddressKey, value);
            }
        }

        public int ServerPort {
            get
            {
                return AppSettings.GetValueOrDefault(ServerPortKey, ServerPortDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(ServerPortKey, value);
            }
        }

        public string DatabaseName {
            get
            {
                return AppSettings.GetValueOrDefault(DatabaseNameKey, DatabaseNameDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(DatabaseNameKey, value);
            }
        }

        public string Username {
            get
            {
                return AppSettings.GetValueOrDefault(UsernameKey, UsernameDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(UsernameKey, value);
            }
        }

        public string Password {
            get
            {
                return AppSettings.GetValueOrDefault(PasswordKey, PasswordDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(PasswordKey, value);
            }
        }

        /// <summary>
        /// Kept in a static field, so it is shared by all CPSettings instances and is not persisted
        /// with the other values.
        /// </summary>
        public string AppName { get => _appname; set => _appname = value; }
    }
}
