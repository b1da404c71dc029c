/*
 * Maps a settings entry, given as a plain string key, to one of two data templates assigned from
 * outside, so a list can lay out each kind of setting differently.
 */
using EvnoNex.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace EvnoNex.Resources.Templates {
    /// <summary>
    /// iOS平台设置模板选择器
    /// 根据设置项类型返回对应的数据模板
    /// </summary>
    public class IOSSettingsTemplateSelector : DataTemplateSelector {
        /// <summary>
        /// WiFi设置模板
        /// </summary>
        public DataTemplate? WifiSettingTemplate { get; set; }

        /// <summary>
        /// 应用程序设置模板
        /// </summary>
        public DataTemplate? ApplicationSettingsTemplate { get; set; }

        /// <summary>
        /// 根据数据项类型选择合适的模板
        /// </summary>
        /// <param name="item">要绑定的数据项</param>
        /// <param name="container">模板容器</param>
        /// <returns>对应的数据模板</returns>
        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container) {
            // Only the exact, case-sensitive strings "WifiSetting" and "ApplicationSettings"
            // match. Any other string, a non-string item or null yields no template, and so does a
            // match whose template property was never set.
            return item switch {
                string method when method == "WifiSetting" => WifiSettingTemplate,
                string method when method == "ApplicationSettings" => ApplicationSettingsTemplate,
                _ => null
            };
        }
    }
}
