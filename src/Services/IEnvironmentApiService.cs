namespace EvnoNex.Services
{
    /// <summary>Chooses the portal API URL from the username prefix (qa:, dev:, proto:) and strips that prefix.</summary>
    public interface IEnvironmentApiService
    {
        string GetApiUrl(string username);
        string GetCleanUsername(string username);
    }
}
