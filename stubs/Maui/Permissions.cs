// Stand-in for MAUI Essentials' Permissions (Microsoft.Maui.ApplicationModel): each permission has the status the
// host or a test sets; by default it is granted. Requesting a permission answers its status.
namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted,
    }

    public static class Permissions
    {
        /// <summary>Status of each permission type; a type not listed is granted.</summary>
        public static Dictionary<Type, PermissionStatus> Statuses { get; } = new();

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(Statuses.GetValueOrDefault(typeof(TPermission), PermissionStatus.Granted));

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            CheckStatusAsync<TPermission>();

        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public class StorageRead : BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message)
        {
        }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message)
        {
        }
    }
}
