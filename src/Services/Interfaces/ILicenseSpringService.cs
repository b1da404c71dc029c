/*
 * Licence operations: the licence page passes the 19-character key to ActivateLicense, then awaits
 * CheckLicense for the answer.
 */
using System.Threading.Tasks;
using LicenseSpring;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Activates and checks the app's LicenseSpring license.</summary>
    public interface ILicenseSpringService
    {
        string GetDeviceId();
        string GetFullDeviceId();
        ILicense ActivateLicense(string key);
        Task<bool> CheckLicense();
        bool IsLicenseExpired();
        string GetLicenseNumber();
        long? GetLastConnection();
    }
}
