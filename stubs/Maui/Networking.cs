// Stand-in for MAUI Essentials' Connectivity (Microsoft.Maui.Networking): the network access is what the host or a
// test sets (internet by default); setting it raises ConnectivityChanged, as a change of network does.
namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static DeviceConnectivity Current { get; } = new();

        public static event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        internal static void OnChanged(NetworkAccess access) =>
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
    }

    /// <summary>The stand-in's network state.</summary>
    public sealed class DeviceConnectivity
    {
        NetworkAccess _access = NetworkAccess.Internet;

        public NetworkAccess NetworkAccess
        {
            get => _access;
            // Settable only in this stub; MAUI's NetworkAccess is read-only and follows the
            // device.
            set
            {
                if (_access == value) return;
                _access = value;
                Connectivity.OnChanged(value);
            }
        }
    }
}
