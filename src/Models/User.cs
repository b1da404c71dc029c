namespace EvnoNex.Models
{
    /// <summary>
    /// Portal user credentials and access token.
    /// </summary>
    public class User
    {
        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Token { get; set; } = string.Empty;
    }
}
