using LicenseSpring;
using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;
using EvnoNex.Models;
using EvnoNex.Helpers;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace EvnoNex.Services;

public class LicenseSpringService : ILicenseSpringService
{
    private Configuration _configuration;
    private ILicenseManager _licenseManager;
    private readonly LicenseSpringSettings _licenseSpringSettings;

    private const string DEVICE_ID_FILE_NAME = "device_id";
    private const int DEVICE_ID_LENGTH = 6;

    // ExtendedOptions hardware ID must be exactly 12 characters
    private const int HARDWARE_ID_LENGTH = 12;

    // Constructor with explicit LicenseSpring settings
    public LicenseSpringService(LicenseSpringSettings licenseSpringSettings)
    {
        _licenseSpringSettings = licenseSpringSettings ?? throw new ArgumentNullException(nameof(licenseSpringSettings));
    }

    // Ensures the licensing manager and configuration are initialized once
    private void EnsureInitialized()
    {
        // Only a null manager triggers another attempt. If initialization throws before
        // GetInstance returns, every public method retries on its next call.
        if (_licenseManager != null)
            return;

        try
        {
            // Build configuration using provided LicenseSpring settings
            _configuration = new Configuration(
                _licenseSpringSettings.ApiKey,
                _licenseSpringSettings.SharedKey,
                _licenseSpringSettings.ProductCode,
                AppInfo.PackageName,
                AppInfo.VersionString,
                CreateExtendedOptions()
            );

            _licenseManager = LicenseManager.GetInstance();
            _licenseManager.Initialize(_configuration);
        }
        catch (Exception ex)
        {
            // Failures are swallowed. Callers see a null _licenseManager and return null, false or
            // true as their own defaults dictate.
            Console.WriteLine($"Error initializing LicenseSpring: {ex}");
        }
    }

    // Creates the extended options that will be used by LicenseSpring
    private ExtendedOptions CreateExtendedOptions()
    {
        return new ExtendedOptions
        {
            LicenseFilePath = null,
            HardwareID = GenerateHardwareId(),
            CollectNetworkInfo = false,
            EnableLogging = false
        };
    }

    // Generates the exact 12-character hardware ID required by LicenseSpring
    private string GenerateHardwareId()
    {
        try
        {
            // Get the full device ID
            var fullDeviceId = GetOrCreateFullDeviceId();

            // Create a deterministic 12-character hardware ID from the full device ID
            return CreateHardwareIdFromDeviceId(fullDeviceId);
        }
        catch (Exception)
        {
            // Ultimate fallback: use app package + machine-like name
            var fallbackSource = AppInfo.PackageName + "-" + (Environment.MachineName ?? "MAUI-Device");
            // This fallback also goes through the MD5 path, so the result still has 12 characters.
            return CreateHardwareIdFromDeviceId(fallbackSource);
        }
    }

    // Creates a 12-character hardware ID from any device ID string
    private string CreateHardwareIdFromDeviceId(string fullDeviceId)
    {
        try
        {
            // Generate a deterministic 12-character hash from the device ID
            using var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(fullDeviceId);
            var hashBytes = md5.ComputeHash(inputBytes);

            // Build a numeric string from selected parts of the hash
            var guid = new Guid(hashBytes);
            // The Guid constructor reorders the first eight hash bytes, so guidHex is not the
            // plain hex of hashBytes. Switching to Convert.ToHexString here would change every
            // hardware ID already issued.
            var guidHex = guid.ToString("N");
            var b1 = Convert.ToInt32(guidHex.Substring(0, 2), 16);
            var b2 = Convert.ToInt32(guidHex.Substring(4, 2), 16);
            var b3 = Convert.ToInt32(guidHex.Substring(8, 2), 16);
            var b5to9 = Convert.ToInt32(guidHex.Substring(24, 5), 16);
            // Each of b1, b2 and b3 has 1 to 3 decimal digits and b5to9 has 1 to 7, so hashPart
            // holds 4 to 16 digits. For example, 5, 200, 17 and 12345 give "52001712345", which is
            // 11 characters and is padded to "520017123454".
            var hashPart = $"{b1}{b2}{b3}{b5to9}";

            // Ensure exactly 12 characters by padding if needed
            while (hashPart.Length < HARDWARE_ID_LENGTH)
                hashPart += "4"; // Pad with a char

            // Longer results are cut to the first 12 digits, so this path always yields exactly 12
            // decimal digits.
            return hashPart.Substring(0, HARDWARE_ID_LENGTH);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error creating hardware ID from device ID: " + ex.Message);

            // Fallback: use SHA256 and take first 12 chars
            using var sha256 = SHA256.Create();
            var inputBytes = Encoding.UTF8.GetBytes(fullDeviceId);
            var hashBytes = sha256.ComputeHash(inputBytes);
            var hashString = Convert.ToHexString(hashBytes);
            // SHA-256 hex is always 64 characters, so this returns 12 uppercase hex characters.
            // That is a different alphabet from the digit-only primary path, so the same input
            // gives a different ID here.
            return hashString.Substring(0, Math.Min(HARDWARE_ID_LENGTH, hashString.Length));
        }
    }

    // Gets the last DEVICE_ID_LENGTH characters of the device ID
    public string GetDeviceId()
    {
        var fullDeviceId = GetOrCreateFullDeviceId();

        // Return the last DEVICE_ID_LENGTH characters
        if (fullDeviceId.Length < DEVICE_ID_LENGTH)
            return fullDeviceId;

        return fullDeviceId.Substring(fullDeviceId.Length - DEVICE_ID_LENGTH);
    }

    // Gets the full device ID
    public string GetFullDeviceId()
    {
        return GetOrCreateFullDeviceId();
    }

    // Gets or creates the full device ID
    private string GetOrCreateFullDeviceId()
    {
        // Try to read from persistent storage first
        var persistentId = ReadDeviceIdFile();
        // A missing, unreadable or empty file causes the ID to be regenerated.
        if (!string.IsNullOrEmpty(persistentId))
        {
            return persistentId;
        }

        // Generate a new ID if none exists
        var newDeviceId = GeneratePlatformDeviceId();

        // Save it for future use
        WriteDeviceIdFile(newDeviceId);

        // If the write failed, later calls regenerate the same hash from DeviceInfo. Because the
        // device name is part of the input, renaming the device changes an ID that was never
        // saved.
        return newDeviceId;
    }

    // Reads the full device ID from persistent storage
    private string ReadDeviceIdFile()
    {
        try
        {
            var filePath = GetDeviceIdFilePath();
            if (File.Exists(filePath))
            {
                // The content is returned as is, so any whitespace in the file becomes part of the
                // ID.
                return File.ReadAllText(filePath);
            }
        }
        catch
        {
            // File doesn't exist or can't be read
        }

        return null;
    }

    // Writes the full device ID to persistent storage
    private void WriteDeviceIdFile(string deviceId)
    {
        try
        {
            var filePath = GetDeviceIdFilePath();
            var directory = Path.GetDirectoryName(filePath);

            // Ensure directory exists
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(filePath, deviceId);
        }
        catch (Exception)
        {
            // If we can't write the file, we'll just use a regular device ID
            // This isn't critical for app functionality
        }
    }

    // Gets the path to the device ID file in persistent storage
    private string GetDeviceIdFilePath()
    {
        return Path.Combine(FileSystem.AppDataDirectory, DEVICE_ID_FILE_NAME);
    }

    // Generates the full device ID from the platform device information
    private string GeneratePlatformDeviceId()
    {
        var deviceInfo = DeviceInfo.Current;
        // The result is deterministic for identical device info, with no random component.
        var deviceString = $"{deviceInfo.Platform}-{deviceInfo.Manufacturer}-{deviceInfo.Model}-{deviceInfo.Name}-{deviceInfo.Idiom}";

        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(deviceString));
        // This always yields 64 lowercase hex characters, so GetDeviceId returns its last 6.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    // Activates the current license of the device.
    public ILicense ActivateLicense(string key)
    {
        EnsureInitialized();
        if (_licenseManager == null)
            return null;

        ILicense currentLicense = null;
        try
        {
            // If a license already exists, it is returned and the key argument is ignored.
            currentLicense = _licenseManager.CurrentLicense();
            if (currentLicense == null)
            {
                var lm = LicenseManager.GetInstance();
                // A null or empty key skips activation and returns whatever CurrentLicense
                // reports, possibly null.
                if (!string.IsNullOrEmpty(key))
                    lm.ActivateLicense(LicenseID.FromKey(key));
                currentLicense = lm.CurrentLicense();
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error activating license: {ex}");
        }
        return currentLicense;
    }

    // Checks the validity of the current license; returns false when there is no license,
    // it has expired or validation fails. Known LicenseSpring errors are shown to the user
    // and rethrown
    public async Task<bool> CheckLicense()
    {
        EnsureInitialized();

        var currentLicense = _licenseManager?.CurrentLicense();
        if (currentLicense != null)
        {
            try
            {
                // Validates the local license data without making a web request to the LicenseSpring server.
                currentLicense.LocalCheck();
                // Validates the local license data with an additional LicenseSpring server request.
                currentLicense.Check(null);

                return true;
            }
            catch (LicenseExpiredException)
            {
                // Returned when the license has expired. A new license must be obtained to continue using the application.
                return false;
            }
            catch (NetworkException)
            {
                // Network-related issues detected during validation.
                // Attempt to revalidate the license locally to check for any cached valid status.
                try
                {
                    // Performs local validation without requiring an internet connection.
                    currentLicense.LocalCheck();
                    // Offline, a license that passes the local check counts as valid.
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch (LicenseSpringException ex)
            {
                // Map known server-side errors to user-friendly messages
                var message = ex.Message?.ToLowerInvariant() ?? string.Empty;

                string title;
                string description;

                // Matching uses substrings of the lowercased message. The first matching code
                // wins.
                if (message.Contains("license_not_found"))
                {
                    title = AppResources.LicenseNotFound;
                    description = AppResources.PleaseCheckYourLicenseNumber;
                }
                else if (message.Contains("license_not_active"))
                {
                    title = AppResources.LicenseNotActive;
                    description = AppResources.LicenseNumeroNotActive;
                }
                else if (message.Contains("license_activated_max_times"))
                {
                    title = AppResources.LicenseActivationLimitReached;
                    description = AppResources.LicenceActivatedMaxMessage;
                }
                else if (message.Contains("trial_expired"))
                {
                    title = AppResources.LicenseTrialExpired;
                    description = AppResources.TrialExpired;
                }
                else
                {
                    // Fallback to generic error handling
                    title = AppResources.LicenseError;
                    description = AppResources.ErrorPleaseContactUs;
                }

                await ErrorPopupHelper.ShowPopup(title, description);
                // Unlike every other failure, these errors reach the caller after the popup, so
                // callers must handle LicenseSpringException.
                throw;
            }
            catch (Exception)
            {
                // License validation failed for other reasons
                return false;
            }
        }
        // No manager or no current license means the check fails.
        return false;
    }

    // Checks if the local license is expired
    public bool IsLicenseExpired()
    {
        EnsureInitialized();
        try
        {
            // Returns true if license is expired, false otherwise
            return _licenseManager?.CurrentLicense()?.IsExpired() ?? true;
        }
        catch (Exception)
        {
            return true; // Consider it expired if there's an error
        }

    }

    // Gets the license number
    public string GetLicenseNumber()
    {
        EnsureInitialized();
        try
        {
            return _licenseManager?.CurrentLicense()?.Key();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Gets the number of days since the last check of the license
    public long? GetLastConnection()
    {
        EnsureInitialized();
        try
        {
            var lastCheckDate = _licenseManager?.CurrentLicense()?.LastCheckDate();
            if (lastCheckDate.HasValue)
                return (long)(DateTime.Now - lastCheckDate.Value).TotalDays;
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
