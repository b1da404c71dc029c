/*
 * Maps four string keys on each item to their templates, and returns null for unknown keys or
 * non-string items instead of using a default template.
 */
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Templates
{
    public class SettingsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? VersionTemplate { get; set; }
        public DataTemplate? PermissionsTemplate { get; set; }
        public DataTemplate? SetPermissionsTemplate { get; set; }
        public DataTemplate? LicensesTemplate { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            if (item is string type)
            {
                // Keys match case-sensitively: "Version" yields VersionTemplate, while "version"
                // reaches the default arm and yields null.
                return type switch
                {
                    "Version" => VersionTemplate,
                    "Permissions" => PermissionsTemplate,
                    "SetPermissions" => SetPermissionsTemplate,
                    "Licenses" => LicensesTemplate,
                    _ => null
                };
            }
            return null;
        }
    }
}
