using System.Collections.Generic;
using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Lists the open-source licenses of the packages the app ships.</summary>
    public interface ILicenseService
    {
        Task<IEnumerable<LicenseInfo>> GetAllLicensesAsync();
        Task<LicenseInfo?> GetLicenseByNameAsync(string packageName);
    }
}
