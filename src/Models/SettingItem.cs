namespace EvnoNex.Models
{
    /// <summary>
    /// An entry of the settings page.
    /// </summary>
    public class SettingItem
    {
        public string IconSource { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string? OtherText { get; set; }

        public SettingItemType Type { get; set; }
    }
}
