namespace EvnoNex.Models
{
    /// <summary>
    /// A third-party licence shown on the licences page.
    /// </summary>
    public class LicenseInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string LicenseType { get; set; } = string.Empty;

        public string LicenseUrl { get; set; } = string.Empty;

        public string Author { get; set; } = string.Empty;

        public string Copyright { get; set; } = string.Empty;
    }
}
