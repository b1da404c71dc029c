namespace EvnoNex.Models
{
    /// <summary>
    /// Kind of settings entry (each opens its own page or sheet).
    /// </summary>
    public enum SettingItemType
    {
        ServerConnection,
        About,
        Licenses,
        DeviceSettings,
        License,
        ImportForm,
    }
}
