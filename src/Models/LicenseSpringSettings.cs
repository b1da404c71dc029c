/*
 * The three LicenseSpring credentials, bound from configuration.
 */
namespace EvnoNex.Models
{
    /// <summary>
    /// LicenseSpring credentials (configuration section "LicenseSpringSettings").
    /// </summary>
    public class LicenseSpringSettings
    {
        public string ApiKey { get; set; } = string.Empty;

        public string SharedKey { get; set; } = string.Empty;

        public string ProductCode { get; set; } = string.Empty;

        /// <summary>
        /// All three must be non-blank; for example, an ApiKey of only spaces makes the settings
        /// invalid.
        /// </summary>
        public bool IsValid() =>
            !string.IsNullOrWhiteSpace(ApiKey)
            && !string.IsNullOrWhiteSpace(SharedKey)
            && !string.IsNullOrWhiteSpace(ProductCode);
    }
}
