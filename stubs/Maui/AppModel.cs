// Stand-in for MAUI Essentials' AppInfo, DeviceInfo and DeviceDisplay: plain values that the host (or a test) may set.
using System.Reflection;

namespace Microsoft.Maui.ApplicationModel
{
    public interface IAppInfo
    {
        string PackageName { get; }
        string VersionString { get; }
    }

    public static class AppInfo
    {
        public static IAppInfo Current { get; set; } = new HostAppInfo();

        public static string PackageName => Current.PackageName;

        public static string VersionString => Current.VersionString;

        sealed class HostAppInfo : IAppInfo
        {
            static readonly AssemblyName? Entry = Assembly.GetEntryAssembly()?.GetName();

            /// <summary>
            /// The entry assembly's name stands in here for the app package id that MAUI reports.
            /// </summary>
            public string PackageName => Entry?.Name ?? "app";

            public string VersionString => Entry?.Version?.ToString(3) ?? "1.0.0";
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public interface IDeviceInfo
    {
        string Platform { get; }
        string Manufacturer { get; }
        string Model { get; }
        string Name { get; }
        string Idiom { get; }
    }

    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; set; } = new HostDeviceInfo();

        sealed class HostDeviceInfo : IDeviceInfo
        {
            public string Platform => Environment.OSVersion.Platform.ToString();
            public string Manufacturer => "Unknown";
            public string Model => Environment.OSVersion.VersionString;
            public string Name => Environment.MachineName;
            /// <summary>
            /// Fixed as Phone here, while MAUI reports the actual device's idiom as a DeviceIdiom,
            /// not a string.
            /// </summary>
            public string Idiom => "Phone";
        }
    }

    public readonly record struct DisplayInfo(double Width, double Height, double Density);

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;

        public DisplayInfo DisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        public static Screen Current { get; } = new();
    }

    /// <summary>The stand-in's screen: a phone in portrait; setting MainDisplayInfo (a rotation) raises MainDisplayInfoChanged.</summary>
    public sealed class Screen
    {
        DisplayInfo _info = new(1080, 2400, 2.625);

        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;

        public DisplayInfo MainDisplayInfo
        {
            get => _info;
            set
            {
                _info = value;
                MainDisplayInfoChanged?.Invoke(this, new DisplayInfoChangedEventArgs(value));
            }
        }
    }
}
