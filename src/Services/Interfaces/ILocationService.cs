using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Provides the device's current GPS coordinates.</summary>
    public interface ILocationService
    {
        Task<Coordinates> GetCoordinates(bool TryWithCache = false);
    }
}
