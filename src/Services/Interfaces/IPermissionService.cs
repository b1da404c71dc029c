using System.Threading.Tasks;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Checks and requests the runtime permissions (location, camera, files) the app needs.</summary>
    public interface IPermissionService
    {
        Task<bool> CheckAndResquestPermissionsAsync();
        Task<bool> CheckLocationPermission();
        Task<bool> CheckCameraPermission();
        Task<bool> CheckFilePermission();
        Task<bool> CheckAndRequestLocationAsync();
        Task<bool> CheckAndRequestCameraAsync();
        Task<bool> CheckAndRequestFileAsync();
    }
}
