// Stand-in for MAUI Essentials' Browser (Microsoft.Maui.ApplicationModel): opening a page records its address.
namespace Microsoft.Maui.ApplicationModel
{
    public enum BrowserLaunchMode { SystemPreferred, External }

    public interface IBrowser
    {
        Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode);
    }

    public static class Browser
    {
        public static IBrowser Default { get; } = new RecordingBrowser();

        /// <summary>The addresses opened, in order.</summary>
        public static List<Uri> Opened { get; } = new();

        sealed class RecordingBrowser : IBrowser
        {
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
            {
                // Unlike MAUI, opens nothing and reports success.
                Opened.Add(uri);
                return Task.FromResult(true);
            }
        }
    }
}
