/*
 * Portal client calls; the other calls take a logged-in User, whose token they use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Client of the portal web API (login, form import/export, question images).</summary>
    public interface IPortalApiService
    {
        Task<User?> GetUserByUsernameAndPasswordAsync(string username, string password);
        Task<List<Form>?> ImportForms(User user);
        Task ExportForms(User user, Form form);
        Task<bool> IsConnected();
        Task<string?> GetClientName(User user);
        Task<byte[]?> DownloadQuestionImageBytesAsync(User user, int id);
        /// <summary>
        /// Both login paths call this with the server chosen by the user-name prefix before logging
        /// in.
        /// </summary>
        void UpdateBaseUrl(string newBaseUrl);
    }
}
