namespace EvnoNex.Helpers
{
    /// <summary>
    /// Removes the native underline under Entry fields (they are drawn inside Borders).
    /// </summary>
    public static class ControlCustomizationHelper
    {
        public static void RemoveEntryUnderlines()
        {
#if ANDROID
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("NoUnderline", (handler, view) =>
                handler.PlatformView.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent));
#elif IOS
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("NoUnderline", (handler, view) =>
                handler.PlatformView.BorderStyle = UIKit.UITextBorderStyle.None);
#endif
        }
    }
}
