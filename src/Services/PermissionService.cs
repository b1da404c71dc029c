using EvnoNex.Services.Interfaces;
using Microsoft.Maui.ApplicationModel;

namespace EvnoNex.Services;

public class PermissionService : IPermissionService
{
    // Main method to request necessary permissions for the app
    public async Task<bool> CheckAndResquestPermissionsAsync()
    {
        // The order of this list fixes the indexes read below. Index 0 is location, 1 is camera,
        // and everything from 2 on is the storage pair, write before read.
        var permissionCheckTasks = GetPermissionCheckTasks();

        // Await everything at once
        var statuses = await Task.WhenAll(permissionCheckTasks);
        PermissionStatus statusLocationWhenInUse = statuses[0];
        PermissionStatus statusCamera = statuses[1];
        PermissionStatus[] filePermissionStatuses = statuses.Skip(2).ToArray();

        // Request everything at once as needed
        var requestTasks = new List<Task<PermissionStatus>>();

        // Ensure file permissions (Android and iOS)
        var filePermissionResults = await RequestFilePermissionsIfNeeded(filePermissionStatuses);

        if (statusLocationWhenInUse != PermissionStatus.Granted)
            requestTasks.Add(Permissions.RequestAsync<Permissions.LocationWhenInUse>());

        if (statusCamera != PermissionStatus.Granted)
            requestTasks.Add(Permissions.RequestAsync<Permissions.Camera>());

        // Only proceed if some permissions were not granted
        if (requestTasks.Count > 0)
        {
            // After ConfigureAwait(false) the rest may run off the captured context. Only status
            // comparisons follow, so nothing here touches UI.
            var results = await Task.WhenAll(requestTasks).ConfigureAwait(false);

            // Results come back in the order the tasks were added. The checks repeat that order
            // and take one slot each. Example: with location granted and camera denied there is
            // one task, and results[0] is the camera status.
            int index = 0;
            if (statusLocationWhenInUse != PermissionStatus.Granted)
                statusLocationWhenInUse = results[index++];

            if (statusCamera != PermissionStatus.Granted)
                statusCamera = results[index++];
        }

        // Final verification
        bool allRequiredPermissionsGranted = AreAllFilePermissionsGranted(filePermissionResults) &&
                                             statusLocationWhenInUse == PermissionStatus.Granted &&
                                             statusCamera == PermissionStatus.Granted;

        return allRequiredPermissionsGranted;
    }

    // Checks if location permission is granted
    public async Task<bool> CheckLocationPermission()
    {
        var statusLocationWhenInUse = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        return statusLocationWhenInUse == PermissionStatus.Granted;
    }

    // Checks if camera permission is granted
    public async Task<bool> CheckCameraPermission()
    {
        var statusCamera = await Permissions.CheckStatusAsync<Permissions.Camera>();
        return statusCamera == PermissionStatus.Granted;
    }

    // Checks if file permissions are granted
    public async Task<bool> CheckFilePermission()
    {
        return await CheckPlatformFilePermissions();
    }

    // Requests location permission if not already granted
    public async Task<bool> CheckAndRequestLocationAsync()
    {
        var statusLocationWhenInUse = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        // Any status other than Granted, Limited included, triggers one prompt. The status
        // returned by that prompt is final.
        if (statusLocationWhenInUse != PermissionStatus.Granted)
            statusLocationWhenInUse = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

        return statusLocationWhenInUse == PermissionStatus.Granted;
    }

    // Requests camera permission if not already granted
    public async Task<bool> CheckAndRequestCameraAsync()
    {
        var statusCamera = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (statusCamera != PermissionStatus.Granted)
            statusCamera = await Permissions.RequestAsync<Permissions.Camera>();

        return statusCamera == PermissionStatus.Granted;
    }

    // Requests file permissions if not already granted
    public async Task<bool> CheckAndRequestFileAsync()
    {
        return await RequestPlatformFilePermissions();
    }

    #region Private Methods

    // Creates a list of tasks to check all required permissions
    private static List<Task<PermissionStatus>> GetPermissionCheckTasks()
    {
        // Callers read these by position (location, camera, write, read). Reordering or inserting
        // an entry changes which status each index means.
        return new List<Task<PermissionStatus>>
        {
            Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>(),
            Permissions.CheckStatusAsync<Permissions.Camera>(),
            Permissions.CheckStatusAsync<Permissions.StorageWrite>(),
            Permissions.CheckStatusAsync<Permissions.StorageRead>()
        };
    }

    // Requests file permissions if they are not already granted
    private static async Task<PermissionStatus[]> RequestFilePermissionsIfNeeded(PermissionStatus[] filePermissionStatuses)
    {
        // With fewer than two statuses no prompt is shown and the array comes back as given.
        // AreAllFilePermissionsGranted then reports false.
        if (filePermissionStatuses.Length >= 2)
        {
            var requestTasks = new List<Task<PermissionStatus>>();

            if (filePermissionStatuses[0] != PermissionStatus.Granted)
                requestTasks.Add(Permissions.RequestAsync<Permissions.StorageWrite>());

            if (filePermissionStatuses[1] != PermissionStatus.Granted)
                requestTasks.Add(Permissions.RequestAsync<Permissions.StorageRead>());

            if (requestTasks.Count > 0)
            {
                var results = await Task.WhenAll(requestTasks).ConfigureAwait(false);

                int index = 0;
                if (filePermissionStatuses[0] != PermissionStatus.Granted)
                    filePermissionStatuses[0] = results[index++];

                if (filePermissionStatuses[1] != PermissionStatus.Granted)
                    filePermissionStatuses[1] = results[index++];
            }
        }

        // The same array instance is returned, overwritten in place wherever a prompt was shown.
        // The caller's array changes too.
        return filePermissionStatuses;
    }

    // Checks if all file related permissions are granted
    private static bool AreAllFilePermissionsGranted(PermissionStatus[] filePermissionStatuses)
    {
        // The length guard keeps indexes 0 and 1 in range. A short array counts as not granted.
        return filePermissionStatuses.Length >= 2 &&
               filePermissionStatuses[0] == PermissionStatus.Granted &&
               filePermissionStatuses[1] == PermissionStatus.Granted;
    }

    // Performs platform-specific permission checks for file access
    private static async Task<bool> CheckPlatformFilePermissions()
    {
        // On both platforms, the file permissions are the same approach
        var storageWriteStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        // These checks run one after another, not in parallel. Both must be Granted.
        var statusStorageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

        return storageWriteStatus == PermissionStatus.Granted && statusStorageRead == PermissionStatus.Granted;
    }

    // Requests platform-specific file permissions
    private static async Task<bool> RequestPlatformFilePermissions()
    {
        // Check both read and write permissions in parallel
        var permissionTasks = new[]
        {
            Permissions.CheckStatusAsync<Permissions.StorageWrite>(),
            Permissions.CheckStatusAsync<Permissions.StorageRead>()
        };

        var statuses = await Task.WhenAll(permissionTasks);
        PermissionStatus statusStorageWrite = statuses[0];
        PermissionStatus statusStorageRead = statuses[1];

        // Request permissions if needed
        var requestTasks = new List<Task<PermissionStatus>>();

        if (statusStorageWrite != PermissionStatus.Granted)
            requestTasks.Add(Permissions.RequestAsync<Permissions.StorageWrite>());

        if (statusStorageRead != PermissionStatus.Granted)
            requestTasks.Add(Permissions.RequestAsync<Permissions.StorageRead>());

        if (requestTasks.Count > 0)
        {
            var results = await Task.WhenAll(requestTasks).ConfigureAwait(false);

            // This uses the same positional mapping. Write was added first, so it takes results[0]
            // whenever it was requested.
            int index = 0;
            if (statusStorageWrite != PermissionStatus.Granted)
                statusStorageWrite = results[index++];

            if (statusStorageRead != PermissionStatus.Granted)
                statusStorageRead = results[index++];
        }

        return statusStorageRead == PermissionStatus.Granted && statusStorageWrite == PermissionStatus.Granted;
    }

    #endregion
}
