// Stand-in for the parts of Xamarin.Essentials that the app calls. The served package throws
// off the phone for these, so here the network state and the display width can be set, and a
// change of network access raises ConnectivityChanged as the phone does when the network drops
// or returns.
using System;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        static NetworkAccess _access = NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public static NetworkAccess NetworkAccess
        {
            get => _access;
            set
            {
                if (_access == value)
                    return;
                _access = value;
                ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value));
            }
        }
    }

    public class DisplayInfo
    {
        public DisplayInfo(double width)
        {
            Width = width;
        }

        /// <summary>In pixels.</summary>
        public double Width { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(720);
    }
}
