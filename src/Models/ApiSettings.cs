namespace EvnoNex.Models
{
    /// <summary>
    /// Portal API settings (configuration section "ApiSettings").
    /// </summary>
    public class ApiSettings
    {
        private string? _effectiveBaseUrl;

        public string BaseUrl { get; set; } = "http://127.0.0.1:5080/";

        public string? QAUrl { get; set; }

        public string? ProtoUrl { get; set; }

        public int TimeoutSeconds { get; set; } = 30;

        /// <summary>URL actually used for requests; falls back to <see cref="BaseUrl"/> when unset.</summary>
        public string EffectiveBaseUrl
        {
            get => string.IsNullOrWhiteSpace(_effectiveBaseUrl) ? BaseUrl : _effectiveBaseUrl;
            set => _effectiveBaseUrl = value;
        }
    }
}
