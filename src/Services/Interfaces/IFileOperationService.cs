using System.Threading.Tasks;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>File operations: importing a form template file and deleting the survey backup.</summary>
    public interface IFileOperationService
    {
        Task<string?> PickAndSaveFileAsync();
        void DeleteBackupForm();
    }
}
