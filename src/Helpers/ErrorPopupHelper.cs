namespace EvnoNex.Helpers
{
    /// <summary>
    /// Shows an error alert on the current page, from any thread.
    /// </summary>
    public static class ErrorPopupHelper
    {
        public static Task ShowPopup(string title, string description)
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            return page == null
                ? Task.CompletedTask
                : MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, description, "OK"));
        }
    }
}
