// Stand-in for the MAUI Essentials device APIs (Microsoft.Maui.Storage, Microsoft.Maui.ApplicationModel):
// app data lives under one root folder that the MAUI_APP_ROOT environment variable can set.
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        static string Root => Environment.GetEnvironmentVariable("MAUI_APP_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "maui-app");

        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "cache")).FullName;

        /// <summary>Opens a file packaged with the app (Resources/Raw, copied beside the app's assembly).</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename);
            return Task.FromResult<Stream>(File.OpenRead(path));
        }
    }

    /// <summary>A key/value store kept as a JSON file in the app data folder.</summary>
    internal sealed class KeyValueFile
    {
        readonly string _name;
        readonly object _lock = new();

        public KeyValueFile(string name) => _name = name;

        string FilePath => Path.Combine(FileSystem.AppDataDirectory, _name);

        Dictionary<string, JsonElement> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new()
            : new();

        public bool TryGet<T>(string key, out T value)
        {
            lock (_lock)
            {
                if (Load().TryGetValue(key, out var element))
                {
                    value = element.Deserialize<T>()!;
                    return true;
                }
                value = default!;
                return false;
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = JsonSerializer.SerializeToElement(value);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        public bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Load();
                var removed = values.Remove(key);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return removed;
            }
        }
    }

    public static class Preferences
    {
        static readonly KeyValueFile Store = new("preferences.json");

        /// <summary>
        /// Any value System.Text.Json can serialize is stored and read back in this stub, unlike
        /// MAUI's Preferences, which accepts only a fixed set of simple types and throws
        /// NotSupportedException for others.
        /// </summary>
        public static T Get<T>(string key, T defaultValue) => Store.TryGet<T>(key, out var value) ? value : defaultValue;

        public static void Set<T>(string key, T value) => Store.Set(key, value);

        public static void Remove(string key) => Store.Remove(key);
    }

    public interface ISecureStorage
    {
        Task<string?> GetAsync(string key);
        Task SetAsync(string key, string value);
        bool Remove(string key);
    }

    public static class SecureStorage
    {
        public static ISecureStorage Default { get; } = new FileSecureStorage();

        sealed class FileSecureStorage : ISecureStorage
        {
            /// <summary>
            /// Secrets are kept as plain JSON text in the app data folder in this stub, unlike
            /// MAUI's SecureStorage, which encrypts them with the platform's key store.
            /// </summary>
            readonly KeyValueFile _store = new("securestorage.json");

            public Task<string?> GetAsync(string key) =>
                Task.FromResult(_store.TryGet<string>(key, out var value) ? value : null);

            public Task SetAsync(string key, string value)
            {
                _store.Set(key, value);
                return Task.CompletedTask;
            }

            public bool Remove(string key) => _store.Remove(key);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>There is one thread here: work asked for the main thread runs inline.</summary>
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => action();

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> action) => action();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> action) => action();
    }
}
