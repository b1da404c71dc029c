using System.Threading.Tasks;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Opens the device's system settings screens.</summary>
    public interface IDeviceSettingsService
    {
        Task OpenWifiSettings();
        Task OpenApplicationSettings();
        Task OpenLocalFiles();
    }
}
