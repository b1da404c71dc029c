/*
 * Stores filled-in forms as JSON files in one directory, with each file name holding the form's
 * id, type, save time and upload flag, so listing and status changes work on names alone. Listing
 * parses those names with a regex. The not-uploaded query loads each matching file through
 * Form.LoadSavedFormAsync. Marking a form uploaded renames its -UP-0 file to -UP-1, which drops it
 * from that query. Deleting reads the JSON to find image questions, removes their image files,
 * then removes the form file. Most errors are written to the console rather than thrown, but the
 * constructor rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Services.Interfaces;
using EvnoNex.Resources.Constant;

namespace EvnoNex.Repositories
{
    public class FilledFormRepository : IFilledFormRepository
    {
        /// <summary>
        /// Directory that holds every filled-form file; it is set once at construction and created
        /// if missing.
        /// </summary>
        private readonly string _filledDirectory;
        private readonly IFileOperationService _fileOperationService;

        /// <summary>
        /// Uses the application's fixed filled-forms directory from DirectoryConst.
        /// </summary>
        public FilledFormRepository(IFileOperationService fileOperationService)
            : this(DirectoryConst.FilledDirectory, fileOperationService)
        {
        }

        public FilledFormRepository(string filledDirectory, IFileOperationService fileOperationService)
        {
            // A failure to create the directory is logged and then rethrown, so no repository is
            // built without its directory.
            try
            {
                _filledDirectory = filledDirectory;
                _fileOperationService = fileOperationService;
                if (!Directory.Exists(_filledDirectory))
                {
                    Directory.CreateDirectory(_filledDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing FilledFormRepository: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                throw;
            }
        }
        public IEnumerable<FilledForm> GetFilledForms()
        {
            List<FilledForm> forms = new List<FilledForm>();

            // Names must look like
            // EvnoNex_ID-<id>-TYPE-<type>-DATE-yyyy-MM-dd_HH:mm:ss-UP-<0|1>.json. The lazy groups
            // make the id end at the first "-TYPE-" and the type at the first "-DATE-". Files
            // whose names do not fit are skipped without notice.
            string pattern = @"EvnoNex_ID-(?<id>.+?)-TYPE-(?<filetype>.+?)-DATE-(?<datetime>\d{4}-\d{2}-\d{2}_\d{2}:\d{2}:\d{2})-UP-(?<uploaded>[01])\.json";
            Regex regex = new Regex(pattern, RegexOptions.Compiled);

            try
            {
                var files = Directory.Exists(_filledDirectory)
                    ? Directory.GetFiles(_filledDirectory, "*.json")
                    : new[] { Directory.CreateDirectory(_filledDirectory).FullName };

                // Names are parsed in parallel, so the order of the returned list is not fixed. If
                // ParseExact throws on one file, the loop ends with an AggregateException. That
                // exception is caught below, and the forms added so far are still returned.
                Parallel.ForEach(files, file =>
                {
                    string fileName = Path.GetFileName(file);
                    Match match = regex.Match(fileName);
                    if (!match.Success)
                        return;

                    string id = match.Groups["id"].Value;
                    string filetype = match.Groups["filetype"].Value;
                    // ParseExact yields an unspecified-kind DateTime, which ToLocalTime treats as
                    // UTC. The stamp in the name is therefore read as UTC and shown in local time.
                    DateTime dt = DateTime.ParseExact(match.Groups["datetime"].Value, "yyyy-MM-dd_HH:mm:ss", null)
                                          .ToLocalTime();
                    // Seconds are dropped for display, so 12:30:45 in the name becomes 12:30.
                    string formattedTime = dt.ToString("yyyy-MM-dd HH:mm");
                    bool isUploaded = match.Groups["uploaded"].Value.Equals("1");

                    var filledForm = new FilledForm
                    {
                        FullFilename = fileName,
                        Name = id,
                        Type = filetype,
                        Time = formattedTime,
                        IsUploaded = isUploaded
                    };

                    // List is not thread-safe, and the parallel workers add to it concurrently.
                    lock (forms)
                    {
                        forms.Add(filledForm);
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving filled forms: {ex.Message}");
            }

            return forms;
        }
        /// <summary>
        /// Loads complete Form objects, not just name data, one file at a time in directory order.
        /// </summary>
        public async Task<List<Form>> GetNotUploadedFilledForms()
        {
            List<Form> forms = new List<Form>();
            // Same shape as the listing pattern, but the flag is the literal 0, so only files not
            // yet uploaded match.
            string pattern = @"EvnoNex_ID-(?<id>.+?)-TYPE-(?<filetype>.+?)-DATE-(?<datetime>\d{4}-\d{2}-\d{2}_\d{2}:\d{2}:\d{2})-UP-0\.json";
            Regex regex = new Regex(pattern, RegexOptions.Compiled);

            try
            {
                var files = Directory.Exists(_filledDirectory)
                    ? Directory.GetFiles(_filledDirectory, "*.json")
                    : new[] { Directory.CreateDirectory(_filledDirectory).FullName };

                foreach (var file in files)
                {
                    string fileName = Path.GetFileName(file);
                    if (!regex.Match(fileName).Success) continue;
                    Form form;
                    try
                    {
                        form = await Form.LoadSavedFormAsync(file);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable form is skipped; the others are still returned.
                        Console.WriteLine($"Error retrieving filled form {fileName}: {ex.Message}");
                        continue;
                    }
                    // Add the loaded form to the list.
                    lock (forms)
                    {
                        forms.Add(form);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving filled forms: {ex.Message}");
            }

            return forms;
        }

        /// <summary>
        /// Nothing happens if the file is missing. Image cleanup failures are logged and do not
        /// stop the form file from being deleted.
        /// </summary>
        public void DeleteFilledForm(string filename)
        {
            string filePath = Path.Combine(_filledDirectory, filename);
            if (!File.Exists(filePath))
                return;

            try
            {
                // Expected shape: root.form.questions is an array of objects, and image questions
                // carry a Result holding one path or an array of paths. Key lookups ignore case.
                using (FileStream stream = File.OpenRead(filePath))
                using (JsonDocument doc = JsonDocument.Parse(stream))
                {
                    // Get the top-level "form" element.
                    if (TryGetJsonElement(doc.RootElement, "form", out JsonElement formElement))
                    {
                        // Inside "form": questions array.
                        if (TryGetJsonElement(formElement, "questions", out JsonElement questionsElement) &&
                            questionsElement.ValueKind == JsonValueKind.Array)
                        {
                            // Extract image paths.
                            foreach (var imagePath in GetImagePathsFromQuestions(questionsElement))
                            {
                                // Relative image paths are resolved against the app data
                                // directory, not the filled-forms directory.
                                string imageFullPath = Path.IsPathRooted(imagePath)
                                    ? imagePath
                                    : Path.Combine(DirectoryConst.AppDataDirectory, imagePath);

                                if (File.Exists(imageFullPath))
                                {
                                    File.Delete(imageFullPath);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting associated images: {ex.Message}");
            }

            // Runs after the image cleanup whether or not it succeeded. An exception here is not
            // caught and reaches the caller.
            File.Delete(filePath);
        }

        /// <summary>
        /// Failures are logged, not thrown. Callers cannot tell from the return value whether the
        /// rename happened.
        /// </summary>
        public void MarkAsUploaded(Form form)
        {
            try
            {
                // GetFileName strips any directory from the stored name, so a full path from an
                // earlier rename still resolves inside the filled directory.
                string filePath = Path.Combine(_filledDirectory, Path.GetFileName(form.FileName ?? string.Empty));
                // If the name does not end in -UP-0.json, the replace leaves it unchanged and the
                // equality check below skips the move.
                string uploadedPath = Regex.Replace(filePath, @"-UP-0\.json$", "-UP-1.json");
                if (uploadedPath != filePath && File.Exists(filePath))
                {
                    // Overwrites an existing -UP-1 file with the same name. FileName then holds
                    // the full new path, not just the file name.
                    File.Move(filePath, uploadedPath, true);
                    form.FileName = uploadedPath;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error marking filled form as uploaded: {ex.Message}");
            }
        }

        #region Helper methods for JSON navigation

        /// <summary>
        /// Returns the first property whose name matches, ignoring case. EnumerateObject throws if
        /// the element is not a JSON object, and DeleteFilledForm's catch then turns that into a
        /// logged error.
        /// </summary>
        private static bool TryGetJsonElement(JsonElement element, string propertyName, out JsonElement value)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }

        private static IEnumerable<string> GetImagePathsFromQuestions(JsonElement questionsElement)
        {
            List<string> imagePaths = new List<string>();

            foreach (JsonElement question in questionsElement.EnumerateArray())
            {
                string type = null;
                if (TryGetJsonElement(question, "type", out JsonElement typeElement))
                    type = typeElement.GetString();

                // Only questions whose type is "image", in any case, contribute paths. A missing
                // type, a missing Result or a Result of another kind adds nothing.
                if (type?.Equals("image", StringComparison.OrdinalIgnoreCase) == true &&
                    TryGetJsonElement(question, "Result", out JsonElement resultElement))
                {
                    if (resultElement.ValueKind == JsonValueKind.String)
                    {
                        string imagePath = resultElement.GetString();
                        if (!string.IsNullOrEmpty(imagePath))
                            imagePaths.Add(imagePath);
                    }
                    else if (resultElement.ValueKind == JsonValueKind.Array)
                    {
                        // Loop over each element in the array.
                        foreach (var pathElement in resultElement.EnumerateArray())
                        {
                            // GetString returns null for JSON null and throws for numbers or
                            // objects. Null and empty entries are skipped.
                            string imagePath = pathElement.GetString();
                            if (!string.IsNullOrEmpty(imagePath))
                                imagePaths.Add(imagePath);
                        }
                    }
                }
            }
            return imagePaths;
        }

        #endregion
    }
}
