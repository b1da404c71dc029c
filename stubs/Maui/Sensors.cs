// Stand-in for MAUI Essentials' Geolocation (Microsoft.Maui.Devices.Sensors): the device's position is what the
// host or a test sets; by default there is none (null).
namespace Microsoft.Maui.Devices.Sensors
{
    public enum GeolocationAccuracy
    {
        Lowest = 1,
        Best = 5,
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public double? Altitude { get; }
    }

    public static class Geolocation
    {
        public static DeviceGeolocation Default { get; } = new();
    }

    /// <summary>The stand-in's location provider.</summary>
    public sealed class DeviceGeolocation
    {
        /// <summary>The current position the device reports (null: none).</summary>
        public Location? Location { get; set; }

        /// <summary>The position kept in the device's cache (null: none).</summary>
        public Location? LastKnownLocation { get; set; }

        /// <summary>Thrown by GetLocationAsync when set, e.g. a FeatureNotEnabledException when location is off.</summary>
        public Exception? Failure { get; set; }

        public Task<Location?> GetLocationAsync(GeolocationRequest request) =>
            GetLocationAsync(request, CancellationToken.None);

        public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
            Failure != null ? Task.FromException<Location?>(Failure) : Task.FromResult(Location);

        public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(LastKnownLocation);
    }
}
