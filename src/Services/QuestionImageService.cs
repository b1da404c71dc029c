/*
 * Keeps a local cache of question images, one file per image id named from the id with a .jpg
 * extension. An image is downloaded from the portal API only when its file is not already present.
 * Download and save errors are written to the console instead of being thrown.
 * StartBackgroundDownloadForForms gathers the image ids from the questions of a set of forms and
 * starts their downloads without waiting for them.
 */
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services;

public class QuestionImageService : IQuestionImageService
{
    private readonly IPortalApiService _portalApiService;

    public QuestionImageService(IPortalApiService portalApiService)
    {
        _portalApiService = portalApiService;
    }

    public async Task DownloadQuestionImageAsync(User user, int id)
    {
        if (QuestionImageExists(id)) return;

        try
        {
            var data = await _portalApiService.DownloadQuestionImageBytesAsync(user, id);
            // An empty or null response writes nothing, so the id still counts as missing and a
            // later call tries again.
            if (data == null || data.Length == 0) return;

            EnsureQuestionImagesDirectory();
            var filePath = GetQuestionImagePath(id);
            await File.WriteAllBytesAsync(filePath + ".tmp", data);
            File.Move(filePath + ".tmp", filePath, true); // a write cut short leaves no image at the path
        }
        catch (Exception exception)
        {
            // The exception is swallowed. Since the final file is only put in place by the move, a
            // failed attempt leaves the id missing and a later call retries it.
            Console.WriteLine($"Error saving question image {id}: {exception.Message}");
        }
    }

    public string GetQuestionImagePath(int id)
    {
        return Path.Combine(Resources.Constant.DirectoryConst.QuestionImagesDirectory, $"{id}.jpg");
    }

    public bool QuestionImageExists(int id)
    {
        return File.Exists(GetQuestionImagePath(id));
    }
  

    public void DeleteQuestionImages(IEnumerable<int> ids)
    {
        foreach (var id in ids)
        {
            // Each id has its own try block, so a failed delete is logged and the loop goes on to
            // the remaining ids. Ids with no file are skipped.
            try
            {
                var filePath = GetQuestionImagePath(id);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"Error deleting question image {id}: {exception.Message}");
            }
        }
    }

    public void StartBackgroundDownloadForForms(User user, IEnumerable<Form> forms)
    {
        // Forms that are null or have null Questions are skipped. Distinct keeps two parallel
        // downloads of the same id from writing the same .tmp file.
        var imageIds = forms
            .Where(f => f?.Questions != null)
            .SelectMany(f => GetAllQuestionsIncludingNested(f.Questions))
            .Select(q => q.GetImageInfo())
            .Where(info => info.ImageId.HasValue)
            .Select(info => info.ImageId!.Value)
            .Distinct()
            .Where(id => !QuestionImageExists(id))
            .ToList();

        if (imageIds.Count == 0) return;

        // The caller returns at once without waiting. DownloadQuestionImageAsync catches its own
        // exceptions, so individual failures do not fault this task.
        _ = Task.Run(async () =>
        {
            await Task.WhenAll(imageIds.Select(id => DownloadQuestionImageAsync(user, id)));
        });
    }

    /// <summary>
    /// Goes one level down only, so questions nested inside nested questions are not visited.
    /// </summary>
    private static IEnumerable<QuestionModel> GetAllQuestionsIncludingNested(IEnumerable<QuestionModel> questions)
    {
        foreach (var question in questions)
        {
            yield return question;
            foreach (var nested in question.GetNestedQuestions())
            {
                yield return nested;
            }
        }
    }

    private static void EnsureQuestionImagesDirectory()
    {
        if (!Directory.Exists(Resources.Constant.DirectoryConst.QuestionImagesDirectory))
        {
            Directory.CreateDirectory(Resources.Constant.DirectoryConst.QuestionImagesDirectory);
        }
    }
}
