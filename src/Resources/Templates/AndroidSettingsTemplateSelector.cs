/*
 * Picks one of three settings templates from a string key on each item, and falls back to
 * WifiSettingTemplate for any other key or any non-string item.
 */
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Templates
{
    public class AndroidSettingsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? WifiSettingTemplate { get; set; }
        public DataTemplate? ApplicationSettingsTemplate { get; set; }
        public DataTemplate? LocalFilesTemplate { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            if (item is string type)
            {
                // Keys match exactly and case-sensitively, so "wifisetting" reaches the default
                // arm and gets WifiSettingTemplate.
                return type switch
                {
                    "WifiSetting" => WifiSettingTemplate,
                    "ApplicationSettings" => ApplicationSettingsTemplate,
                    "LocalFiles" => LocalFilesTemplate,
                    _ => WifiSettingTemplate
                };
            }
            // Non-string items, including null, end here; if WifiSettingTemplate was never set,
            // the result is null.
            return WifiSettingTemplate;
        }
    }
}
