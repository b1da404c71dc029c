// Stand-in for MAUI Essentials' AppInfo and DeviceInfo: plain values that the host (or a test) may set.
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
            public string Idiom => "Phone";
        }
    }
}
