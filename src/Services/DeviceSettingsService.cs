/*
 * Opens Android system screens and the system file picker from the application context, and each
 * method returns an already completed task as soon as the activity is launched. Starting an
 * activity from a context that is not an activity requires the NewTask flag, so every intent here
 * adds it.
 */
namespace EvnoNex.Services
{
    using System;
    using System.Threading.Tasks;
    using Android.Content;
    using Android.Net;
    using Android.App;
    using EvnoNex.Services.Interfaces;


    public class DeviceSettingsService : IDeviceSettingsService
    {
        public Task OpenWifiSettings()
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }

        public Task OpenApplicationSettings()
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
            // A "package" URI built from the app's own package name makes the details screen open
            // for this app instead of a list of all apps.
            Android.Net.Uri uri = Android.Net.Uri.FromParts("package", Microsoft.Maui.ApplicationModel.AppInfo.PackageName, null);
            intent.SetData(uri);
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }

        public Task OpenLocalFiles()
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("*/*");
            intent.AddCategory(Intent.CategoryOpenable);
            intent.AddFlags(ActivityFlags.NewTask);

            // StartActivity throws ActivityNotFoundException when no installed app handles
            // GetContent. Only that exception triggers the fallback, and a failure of the fallback
            // itself goes to the caller.
            try
            {
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                // Fallback: open primary storage directly
                var fallback = new Intent(Intent.ActionView);
                fallback.SetData(Android.Net.Uri.Parse("content://com.android.externalstorage.documents/root/primary"));
                fallback.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(fallback);
            }
            // The picked file is not returned to the caller.
            return Task.CompletedTask;
        }
    }
}
