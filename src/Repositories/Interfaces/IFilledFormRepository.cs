using System.Collections.Generic;
using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Repositories.Interfaces
{
    /// <summary>Stores the filled forms (survey answers) on the device.</summary>
    public interface IFilledFormRepository
    {
        IEnumerable<FilledForm> GetFilledForms();
        Task<List<Form>> GetNotUploadedFilledForms();
        void DeleteFilledForm(string filename);
        void MarkAsUploaded(Form form);
    }
}
