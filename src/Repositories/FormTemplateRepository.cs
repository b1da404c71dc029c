/*
 * Keeps form templates as JSON files in one directory, each named from its form's title, and syncs
 * them with a list of forms from the portal. Reads go through ReadTemplate, which yields null for
 * a missing or unparsable file. Writes go through WriteTemplateAsync and GetTemplatePath.
 * IsRemoved decides which local templates the portal list drops. The images must be collected
 * before RemoveNotActiveForms deletes the template files they are read from.
 */
using System.Text.Json;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Constant;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Repositories
{
    /// <summary>
    /// The form templates on the device: one "{Title}.json" file per form, holding the portal's Form JSON.
    /// </summary>
    public class FormTemplateRepository : IFormTemplateRepository
    {
        private readonly string _templateDirectory;

        public FormTemplateRepository()
            : this(DirectoryConst.TemplateDirectory)
        {
        }

        public FormTemplateRepository(string templateDirectory)
        {
            _templateDirectory = templateDirectory;
            // Creates the directory up front, so that Directory.GetFiles and File.Create find it;
            // an existing directory is left as it is.
            Directory.CreateDirectory(_templateDirectory);
        }

        public IEnumerable<Form> GetFormTemplates()
        {
            // Unreadable files are left out.
            return LoadTemplateFiles().Select(template => template.Form).OrderBy(form => form.Title).ToList();
        }

        public Form? GetFormTemplate(string name)
        {
            // The name goes through the same sanitising as on write, so a title finds the file
            // written for it. A missing or unreadable file gives null.
            return ReadTemplate(GetTemplatePath(name));
        }

        public async Task<string?> AddFormTemplateAsync(Stream stream, string fileName)
        {
            try
            {
                var form = await JsonSerializer.DeserializeAsync<Form>(stream, QuestionModel.JsonOptions).ConfigureAwait(false);
                // A template needs a non-blank title and at least one question. Only JSON errors
                // are caught, so I/O failures reach the caller.
                if (form == null || string.IsNullOrWhiteSpace(form.Title) || form.Questions == null || form.Questions.Count == 0)
                {
                    Console.WriteLine($"The file {fileName} is not a form template.");
                    return null;
                }

                await WriteTemplateAsync(form).ConfigureAwait(false);
                return form.Title;
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"The file {fileName} is not a valid form template: {ex.Message}");
                return null;
            }
        }

        public void DeleteQuestionImagesForRemovedForms(List<Form>? forms, IQuestionImageService questionImageService)
        {
            // A null list deletes nothing, while an empty list counts every local template as
            // removed.
            if (forms == null)
                return;

            // Ids come from each top-level question and its direct nested questions, one level
            // down. An id shared by several questions is deleted once.
            var imageIds = LoadTemplateFiles()
                .Where(template => IsRemoved(template.Form, forms))
                .SelectMany(template => template.Form.Questions)
                .SelectMany(question => question.GetNestedQuestions().Prepend(question))
                .Select(question => question.GetImageInfo().ImageId)
                .OfType<int>()
                .Distinct()
                .ToList();

            if (imageIds.Count > 0)
                questionImageService.DeleteQuestionImages(imageIds);
        }

        public int RemoveNotActiveForms(List<Form>? forms)
        {
            if (forms == null)
                return 0;

            int deleted = 0;
            // Each file is deleted by the path it was read from, not by its title. A failed delete
            // is logged and not counted.
            foreach (var template in LoadTemplateFiles().Where(template => IsRemoved(template.Form, forms)))
            {
                try
                {
                    File.Delete(template.Path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error deleting form template {template.Path}: {ex.Message}");
                }
            }
            return deleted;
        }

        public async Task<int> ImportForms(List<Form> forms)
        {
            int imported = 0;
            // Inactive forms are skipped. A write error propagates out, and the forms already
            // written stay in place.
            foreach (var form in forms.Where(form => form.IsActive))
            {
                await WriteTemplateAsync(form).ConfigureAwait(false);
                imported++;
            }
            return imported;
        }

        /// <summary>
        /// A local template is removed when the portal's list lacks it (same title, and same id when both have one)
        /// or marks it inactive.
        /// </summary>
        private static bool IsRemoved(Form template, List<Form> forms)
        {
            // Titles compare case-sensitively, and ids only when both are set. A local "Plot" with
            // id "7" matches a portal "Plot" with no id or with id "7", but not one with id "8",
            // so in that last case it counts as removed.
            var match = forms.FirstOrDefault(form => form.Title == template.Title
                && (form.Id == null || template.Id == null || form.Id == template.Id));
            return match == null || !match.IsActive;
        }

        private List<(string Path, Form Form)> LoadTemplateFiles()
        {
            var templates = new List<(string Path, Form Form)>();
            foreach (var file in Directory.GetFiles(_templateDirectory, "*.json"))
            {
                var form = ReadTemplate(file);
                if (form != null)
                    templates.Add((file, form));
            }
            return templates;
        }

        private static Form? ReadTemplate(string path)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<Form>(File.ReadAllText(path), QuestionModel.JsonOptions)
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading form template {path}: {ex.Message}");
                return null;
            }
        }

        private async Task WriteTemplateAsync(Form form)
        {
            // File.Create truncates an existing file, so a template with the same title replaces
            // the older one.
            await using var stream = File.Create(GetTemplatePath(form.Title));
            await JsonSerializer.SerializeAsync(stream, form, QuestionModel.JsonOptions).ConfigureAwait(false);
        }

        private string GetTemplatePath(string name)
        {
            // Every character invalid in a file name becomes "_", so "Plot/2" gives "Plot_2.json".
            // Titles that differ only in such characters share one file.
            var safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(_templateDirectory, $"{safeName}.json");
        }
    }
}
