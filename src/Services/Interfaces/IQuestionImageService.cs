/*
 * Reference images stored by question id: downloaded with a logged-in user, located by path, and
 * deleted by id list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Downloads and stores the reference images of form questions.</summary>
    public interface IQuestionImageService
    {
        Task DownloadQuestionImageAsync(User user, int id);
        string GetQuestionImagePath(int id);
        bool QuestionImageExists(int id);
        void DeleteQuestionImages(IEnumerable<int> ids);
        /// <summary>
        /// Void, so callers cannot wait for the downloads.
        /// </summary>
        void StartBackgroundDownloadForForms(User user, IEnumerable<Form> forms);
    }
}
