/*
 * Captured or picked pictures arrive as cache paths and are moved into a per-form app-data
 * directory when the survey finishes.
 */
using System.Threading.Tasks;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Captures, picks and stores the pictures attached to image questions.</summary>
    public interface IImageService
    {
        Task<string?> TakePictureWithCamera();
        Task<string?> ChoosePictureByFileSelector();
        void DeleteImageCache(string filename);
        void DeleteImageFromAppData(string appDataPath);
        /// <summary>
        /// A null result makes SurveyViewModel keep the cache path.
        /// </summary>
        Task<string?> MoveImageFromCacheToAppData(string cachePath, string formId);
        string GetAppDataImageDirectory(string formId);
    }
}
