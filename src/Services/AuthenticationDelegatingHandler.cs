using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoNex.Services
{
    /// <summary>
    /// Adds the stored portal token to the portal client's requests that carry none; the login request goes out as it is.
    /// Reads the token from AppSettings, not from IAuthenticationStateService, which depends on this client.
    /// </summary>
    public class AuthenticationDelegatingHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Headers.Authorization == null
                && request.RequestUri?.AbsolutePath.EndsWith("/Auth/login", StringComparison.OrdinalIgnoreCase) != true)
            {
                string token = await AppSettings.GetTokenAsync();
                if (!string.IsNullOrWhiteSpace(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
