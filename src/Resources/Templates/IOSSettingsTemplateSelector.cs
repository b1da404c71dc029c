using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Templates
{
    public class IOSSettingsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? WifiSettingTemplate { get; set; }
        public DataTemplate? ApplicationSettingsTemplate { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            if (item is string type)
            {
                return type switch
                {
                    "WifiSetting" => WifiSettingTemplate,
                    "ApplicationSettings" => ApplicationSettingsTemplate,
                    _ => WifiSettingTemplate
                };
            }
            return WifiSettingTemplate;
        }
    }
}
