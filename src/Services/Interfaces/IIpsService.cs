using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Queries the IPS reference database for tree defects and their classes.</summary>
    public interface IIpsService
    {
        Task<IReadOnlyList<string>> GetDefautsAsync(string? essence = null, string? mscr = null);
        Task<string?> GetMscrForDefautAsync(string defaut, string? essence = null);
    }
}
