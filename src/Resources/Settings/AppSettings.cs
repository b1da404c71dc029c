/*
 * Gives static, typed access to app settings. Plain values go to Preferences and fall back to a
 * default when missing. The token, username and password go through SecureStorage and are read and
 * written only asynchronously. Secure reads never throw or return null, and writing a blank secure
 * value removes the entry instead of storing it.
 */
using System;
using System.Threading.Tasks;

namespace EvnoNex
{
    public class AppSettings
    {
        /// <summary>
        /// These key strings persist across app runs; renaming one leaves values saved under the
        /// old name unreachable.
        /// </summary>
        private const string LastFormKey = "LastForm";
        private const string AppVersionKey = "Version";
        private const string BackupEnabledKey = "BackupEnabled";
        private const string ClientNameKey = "ClientNameKey";
        private const string BackedFormNameKey = "BackedFormName";
        private const string LastViewModeKey = "LastViewMode";
        private const string TokenKey = "token";
        private const string UsernameKey = "username";
        private const string PasswordKey = "password";
        private const string TokenRefreshTimeKey = "tokenRefreshTime";

        public static string LastForm
        {
            get => Preferences.Get(LastFormKey, string.Empty);
            set => Preferences.Set(LastFormKey, value);
        }

        public static string Version
        {
            get => Preferences.Get(AppVersionKey, string.Empty);
            set => Preferences.Set(AppVersionKey, value);
        }

        public static bool SavedBackup
        {
            get => Preferences.Get(BackupEnabledKey, false);
            set => Preferences.Set(BackupEnabledKey, value);
        }

        public static string ClientName
        {
            get => Preferences.Get(ClientNameKey, string.Empty);
            set => Preferences.Set(ClientNameKey, value);
        }

        public static string BackedFormName
        {
            get => Preferences.Get(BackedFormNameKey, string.Empty);
            set => Preferences.Set(BackedFormNameKey, value);
        }

        public static string LastViewMode
        {
            get => Preferences.Get(LastViewModeKey, "Carousel");
            set => Preferences.Set(LastViewModeKey, value);
        }

        // Async-only secure storage access
        public static Task<string> GetTokenAsync() => GetSecureValueAsync(TokenKey);
        public static Task SetTokenAsync(string value) => SetSecureValueAsync(TokenKey, value);

        public static Task<string> GetUsernameAsync() => GetSecureValueAsync(UsernameKey);
        public static Task SetUsernameAsync(string value) => SetSecureValueAsync(UsernameKey, value);

        public static Task<string> GetPasswordAsync() => GetSecureValueAsync(PasswordKey);
        public static Task SetPasswordAsync(string value) => SetSecureValueAsync(PasswordKey, value);

        public static DateTime GetTokenRefreshTime()
        {
            // Stored as ticks in a long; when unset, 0 ticks come back as DateTime.MinValue. The
            // DateTimeKind is not saved, so a UTC value is read back with Kind Unspecified.
            var ticks = Preferences.Get(TokenRefreshTimeKey, DateTime.MinValue.Ticks);
            return new DateTime(ticks);
        }

        public static void SetTokenRefreshTime(DateTime value)
        {
            Preferences.Set(TokenRefreshTimeKey, value.Ticks);
        }

        private static async Task<string> GetSecureValueAsync(string key)
        {
            try
            {
                // A missing key yields null from SecureStorage, which is turned into an empty
                // string.
                return await SecureStorage.Default.GetAsync(key).ConfigureAwait(false) ?? string.Empty;
            }
            catch (Exception)
            {
                // Handle any decryption or other errors gracefully
                SecureStorage.Default.Remove(key);
                // The failed entry has been deleted, so later reads return empty instead of
                // failing again; callers cannot tell this from a value never set.
                return string.Empty;
            }
        }

        private static Task SetSecureValueAsync(string key, string value)
        {
            // Null, empty or whitespace-only values clear the key, e.g. SetTokenAsync("") removes
            // the token, and the next GetTokenAsync returns an empty string.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return SecureStorage.Default.SetAsync(key, value);
            }

            SecureStorage.Default.Remove(key);
            return Task.CompletedTask;
        }
    }
}
