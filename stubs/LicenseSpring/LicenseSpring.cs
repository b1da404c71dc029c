// Stand-in for the LicenseSpring .NET SDK (LicenseSpring.NetSDK): only the members EvnoNex calls.
// There is no licence server here and it always refuses: no licence is ever activated, CurrentLicense() stays null.
namespace LicenseSpring
{
    public class ExtendedOptions
    {
        public string? LicenseFilePath { get; set; }
        public string? HardwareID { get; set; }
        public bool CollectNetworkInfo { get; set; }
        public bool EnableLogging { get; set; }
    }

    public class Configuration
    {
        /// <summary>
        /// This stub keeps none of the keys, names or options, while the SDK's Configuration holds
        /// them for the licence manager.
        /// </summary>
        public Configuration(string apiKey, string sharedKey, string productCode, string appName, string appVersion,
            ExtendedOptions extendedOptions)
        {
        }
    }

    public class LicenseID
    {
        private LicenseID()
        {
        }

        /// <summary>
        /// The key is dropped here, while the SDK's LicenseID keeps it for activation.
        /// </summary>
        public static LicenseID FromKey(string key) => new();
    }

    /// <summary>An activated licence; none is ever handed out here.</summary>
    public interface ILicense
    {
        void LocalCheck();
        void Check(object? options);
        bool IsExpired();
        string Key();
        DateTime LastCheckDate();
    }

    public interface ILicenseManager
    {
        void Initialize(Configuration configuration);
        ILicense? CurrentLicense();
        ILicense ActivateLicense(LicenseID licenseId);
    }

    public class LicenseManager : ILicenseManager
    {
        private static readonly LicenseManager Instance = new();

        public static ILicenseManager GetInstance() => Instance;

        public void Initialize(Configuration configuration) => ArgumentNullException.ThrowIfNull(configuration);

        public ILicense? CurrentLicense() => null;

        public ILicense ActivateLicense(LicenseID licenseId) =>
            throw new LicenseSpringException("license_not_found: the licence server refused the activation");
    }

    public class LicenseSpringException : Exception
    {
        public LicenseSpringException(string message) : base(message)
        {
        }
    }

    public class LicenseExpiredException : LicenseSpringException
    {
        public LicenseExpiredException(string message) : base(message)
        {
        }
    }

    public class NetworkException : LicenseSpringException
    {
        public NetworkException(string message) : base(message)
        {
        }
    }
}
