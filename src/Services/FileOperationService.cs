/*
 * Imports form templates picked by the user, and removes the saved form backup together with the
 * image files that its answers point to. PickAndSaveFileAsync passes the picked JSON stream to the
 * template repository, which decides whether the content can be saved. DeleteBackupForm parses the
 * backup with JsonDocument and walks form.questions by case-insensitive property lookup. It
 * gathers the paths stored by image questions and deletes those files, then deletes the backup and
 * clears the AppSettings values that record it.
 */
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Constant;
using EvnoNex.Services.Interfaces;
using System.Text.Json;

namespace EvnoNex.Services
{
    public class FileOperationService : IFileOperationService
    {
        private readonly IFormTemplateRepository _formTemplateRepository;

        public FileOperationService(IFormTemplateRepository formTemplateRepository)
        {
            _formTemplateRepository = formTemplateRepository;
        }

        public async Task<string?> PickAndSaveFileAsync()
        {
            try
            {
                var result = await FilePicker.Default.PickAsync(PickOptions.Default).ConfigureAwait(false);

                // A cancelled pick gives a null result. A file whose name does not end in .json is
                // also rejected here, and both cases return null instead of throwing.
                if (result == null || !result.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    return null;

                // The stream is disposed only when the method returns, so it is still open while
                // the repository reads it.
                await using var stream = await result.OpenReadAsync().ConfigureAwait(false);

                string fileName = Path.GetFileName(result.FullPath);
                string? savedFormName = await _formTemplateRepository.AddFormTemplateAsync(stream, fileName).ConfigureAwait(false);

                // A null from the repository becomes an InvalidOperationException. The catch below
                // logs it and rethrows it, so the caller sees it.
                return savedFormName ?? throw new InvalidOperationException("The selected JSON file is invalid and cannot be saved.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error picking file: {ex.Message}");
                // A bare throw keeps the original stack trace. Picker exceptions also reach the
                // caller after they are logged.
                throw;
            }
        }

        public void DeleteBackupForm()
        {
            var backupFilePath = Path.Combine(DirectoryConst.AppDataDirectory, "FormBackup.json");
            // When there is no backup file, nothing is deleted and the AppSettings values are left
            // as they are.
            if (File.Exists(backupFilePath))
            {
                // Delete any images in the backup form folder
                try
                {
                    using var stream = File.OpenRead(backupFilePath);
                    using var document = JsonDocument.Parse(stream);

                    // A missing "form" or "questions" property, or a "questions" value that is not
                    // an array, skips the image cleanup, but the backup file is still deleted.
                    if (TryGetJsonElement(document.RootElement, "form", out var formElement) &&
                        TryGetJsonElement(formElement, "questions", out var questionsElement) &&
                        questionsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var imagePath in GetImagePathsFromQuestions(questionsElement))
                        {
                            // A relative path is resolved against the app data directory, so
                            // "images/a.jpg" becomes AppDataDirectory/images/a.jpg. A rooted path
                            // is used as it is.
                            var fullPath = Path.IsPathRooted(imagePath)
                                ? imagePath
                                : Path.Combine(DirectoryConst.AppDataDirectory, imagePath);

                            if (File.Exists(fullPath))
                            {
                                try
                                {
                                    File.Delete(fullPath);
                                }
                                catch (Exception imgEx)
                                {
                                    // A failure on one image is logged and skipped, so the
                                    // remaining images are still processed.
                                    Console.WriteLine($"Failed to delete image {fullPath}: {imgEx.Message}");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log but don't block the deletion of the backup file itself
                    Console.WriteLine($"Error processing backup form for image deletion: {ex.Message}");
                }

                // This runs after the try, so even a backup that cannot be parsed is deleted. If
                // this delete throws, the exception is not caught and the AppSettings values keep
                // their old state.
                File.Delete(backupFilePath);
                AppSettings.SavedBackup = false;
                AppSettings.BackedFormName = string.Empty;
            }
        }

        /// <summary>
        /// Returns the first property whose name matches, ignoring case. EnumerateObject throws
        /// when the element is not a JSON object, and inside DeleteBackupForm that exception is
        /// caught by the outer catch.
        /// </summary>
        private static bool TryGetJsonElement(JsonElement element, string propertyName, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        private static List<string> GetImagePathsFromQuestions(JsonElement questionsElement)
        {
            var result = new List<string>(questionsElement.GetArrayLength());
            foreach (var question in questionsElement.EnumerateArray())
            {
                string? type = null;
                if (TryGetJsonElement(question, "type", out var typeElement))
                {
                    type = typeElement.GetString();
                }

                // Only questions whose type equals "image", in any case, are considered. A
                // question with no type property is skipped.
                if (type?.Equals("image", StringComparison.OrdinalIgnoreCase) != true)
                {
                    continue;
                }

                if (!TryGetJsonElement(question, "Result", out var resultElement))
                {
                    continue;
                }

                // A string Result gives one path and an array gives one path per item. Any other
                // kind adds nothing, and empty strings are dropped.
                if (resultElement.ValueKind == JsonValueKind.String)
                {
                    var path = resultElement.GetString();
                    if (!string.IsNullOrEmpty(path)) result.Add(path);
                }
                else if (resultElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in resultElement.EnumerateArray())
                    {
                        var path = item.GetString();
                        if (!string.IsNullOrEmpty(path)) result.Add(path);
                    }
                }
            }

            return result;
        }
    }
}
