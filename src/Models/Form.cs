using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvnoNex.Resources.Constant;

namespace EvnoNex.Models
{
    /// <summary>
    /// A form template or a filled form.
    /// </summary>
    public class Form
    {
        public string? Id { get; set; }

        public string Title { get; set; } = string.Empty;

        public List<QuestionModel> Questions { get; set; } = new();

        /// <summary>Whether the template is still active on the portal.</summary>
        public bool IsActive { get; set; } = true;

        public string? Version { get; set; }

        /// <summary>When the survey of this filled form started.</summary>
        public DateTime? CreatedTime { get; set; }

        /// <summary>When an answer was last edited after the survey (EditAnswerPage).</summary>
        public DateTime? UpdatedTime { get; set; }

        /// <summary>File this form was loaded from (set by <see cref="LoadSavedFormAsync"/>).</summary>
        [JsonIgnore]
        public string? FileName { get; set; }

        /// <summary>Deep copy through a JSON round trip (results are normalised again on read).</summary>
        public Form Clone()
        {
            var json = JsonSerializer.Serialize(this, QuestionModel.JsonOptions);
            var clone = JsonSerializer.Deserialize<Form>(json, QuestionModel.JsonOptions)!;
            clone.FileName = FileName;
            return clone;
        }

        /// <summary>
        /// Replaces the file paths of image answers with the base64 content of the files;
        /// paths whose file does not exist are dropped.
        /// </summary>
        public async Task ConvertImageToBase64()
        {
            foreach (var question in Questions)
            {
                if (!string.Equals(question.Type, "image", StringComparison.OrdinalIgnoreCase)
                    || question.Result is not ObservableCollection<string> paths)
                    continue;

                var images = new ObservableCollection<string>();
                foreach (var path in paths)
                {
                    if (string.IsNullOrWhiteSpace(path))
                        continue;
                    var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(DirectoryConst.AppDataDirectory, path);
                    if (File.Exists(fullPath))
                        images.Add(Convert.ToBase64String(await File.ReadAllBytesAsync(fullPath)));
                }
                question.Result = images;
            }
        }

        /// <summary>
        /// Loads a filled form or backup file shaped <c>{ "form": { ... } }</c>.
        /// Throws when the file is missing or is not such a wrapper.
        /// </summary>
        public static async Task<Form> LoadSavedFormAsync(string filePath)
        {
            var json = await File.ReadAllTextAsync(filePath);
            using var document = JsonDocument.Parse(json);

            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"'{filePath}' is not a saved form.");

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, "form", StringComparison.OrdinalIgnoreCase))
                    continue;

                var form = property.Value.Deserialize<Form>(QuestionModel.JsonOptions)
                           ?? throw new InvalidDataException($"'{filePath}' contains an empty form.");
                form.Questions ??= new();
                form.FileName = filePath;
                return form;
            }

            throw new InvalidDataException($"'{filePath}' has no \"form\" property.");
        }
    }
}
