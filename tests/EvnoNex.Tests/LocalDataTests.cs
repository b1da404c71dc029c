/*
 * These tests run the local storage classes on real files, in a per-test folder and in the app
 * data directory. FilledFormRepository reads each saved form's id, type, date and uploaded flag
 * from its file name. FormTemplateRepository adds, validates, imports and removes templates, and
 * FileOperationService picks template files and deletes the backup form. IpsService answers defect
 * queries from a copy of the shipped database. Helpers write saved-form JSON, image files and
 * templates carrying imageId extension values.
 */
using System.Text;
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Resources.Constant;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using Microsoft.Maui.Storage;

namespace EvnoNex.Tests;

public class LocalDataTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => FilePicker.Default.PickedFile = null;

    private FormTemplateRepository Templates() => new(Path.Combine(_folder, "templates"));

    /// <summary>
    /// A saved form whose image question lists the given path and whose text question is answered.
    /// </summary>
    private static string SavedForm(string imagePath) =>
        $$"""{ "form": { "title": "Inventaire", "questions": [ { "type": "image", "Result": ["{{imagePath}}"] }, { "type": "text", "Result": "ok" } ] } }""";

    private static string WriteImage(string relativePath)
    {
        // Paths are under the app data directory, where saved forms refer to images by relative or
        // absolute path.
        var path = Path.Combine(DirectoryConst.AppDataDirectory, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        return path;
    }

    /// <summary>
    /// Builds a template whose question carries an imageId extension value, and optionally a nested
    /// question with its own imageId.
    /// </summary>
    private static Form Template(string id, string title, int imageId, bool active = true, int? nestedImageId = null)
    {
        var question = new QuestionModel { Name = "q", Type = "text" };
        question.SetExtensionValue("imageId", imageId);
        if (nestedImageId != null)
        {
            var nested = new QuestionModel { Name = "n", Type = "text" };
            nested.SetExtensionValue("imageId", nestedImageId);
            question.SetNestedQuestions(new List<QuestionModel> { nested });
        }
        return new Form { Id = id, Title = title, IsActive = active, Questions = { question } };
    }

    /// <summary>
    /// Records the ids passed for deletion. Its other members do nothing.
    /// </summary>
    private sealed class RecordingQuestionImages : IQuestionImageService
    {
        public List<int> Deleted { get; } = new();
        public void DeleteQuestionImages(IEnumerable<int> ids) => Deleted.AddRange(ids);
        public Task DownloadQuestionImageAsync(User user, int id) => Task.CompletedTask;
        public string GetQuestionImagePath(int id) => string.Empty;
        public bool QuestionImageExists(int id) => false;
        public void StartBackgroundDownloadForForms(User user, IEnumerable<Form> forms) { }
    }

    [Fact]
    public async Task Filled_forms_are_listed_from_their_file_names_and_marked_uploaded()
    {
        var repository = new FilledFormRepository(_folder, new FileOperationService(Templates()));
        File.WriteAllText(Path.Combine(_folder, "EvnoNex_ID-P12-TYPE-Inventaire-DATE-2024-06-01_14:30:00-UP-0.json"), SavedForm("x.jpg"));
        File.WriteAllText(Path.Combine(_folder, "EvnoNex_ID-P7-TYPE-Coupe-DATE-2024-05-02_08:00:00-UP-1.json"), SavedForm("y.jpg"));
        // A file name without the expected pattern is not listed as a filled form.
        File.WriteAllText(Path.Combine(_folder, "notes.json"), "{}");

        var forms = repository.GetFilledForms().OrderBy(f => f.Name).ToList();
        Assert.Equal(new[] { "P12", "P7" }, forms.Select(f => f.Name));
        Assert.Equal(new[] { "Inventaire", "Coupe" }, forms.Select(f => f.Type));
        // The DATE part is read as UTC and shown in local time as yyyy-MM-dd HH:mm.
        Assert.Equal(new DateTime(2024, 6, 1, 14, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), forms[0].Time);
        Assert.Equal(new[] { false, true }, forms.Select(f => f.IsUploaded));

        var notUploaded = Assert.Single(await repository.GetNotUploadedFilledForms());
        Assert.Equal("Inventaire", notUploaded.Title);

        // Marking as uploaded renames the file so its flag becomes UP-1.
        repository.MarkAsUploaded(notUploaded);
        Assert.Empty(await repository.GetNotUploadedFilledForms());
        Assert.EndsWith("-UP-1.json", notUploaded.FileName);
        Assert.All(repository.GetFilledForms(), f => Assert.True(f.IsUploaded));
    }

    [Fact]
    public void Deleting_a_filled_form_deletes_its_images_relative_or_absolute()
    {
        var repository = new FilledFormRepository(_folder, new FileOperationService(Templates()));
        var relative = WriteImage(Path.Combine("Images", "f1", "a.jpg"));
        var absolute = WriteImage(Path.Combine("Images", "f1", "b.jpg"));
        const string name = "EvnoNex_ID-A-TYPE-T-DATE-2024-06-01_14:30:00-UP-1.json";
        // The JSON keys use other casings, and one image path is relative to app data while the
        // other is absolute. Both images must still be deleted.
        File.WriteAllText(Path.Combine(_folder, name),
            $$"""{ "Form": { "questions": [ { "Type": "image", "result": ["Images/f1/a.jpg", "{{absolute}}"] } ] } }""");

        repository.DeleteFilledForm(name);

        Assert.False(File.Exists(relative));
        Assert.False(File.Exists(absolute));
        Assert.Empty(repository.GetFilledForms());
    }

    [Fact]
    public async Task A_template_added_from_a_stream_is_listed_and_loaded_by_name()
    {
        var repository = Templates();
        var json = """{ "id": "12", "title": "Relevé 2024/25", "version": "3", "questions": [ { "name": "essence", "type": "select_one", "choices": ["ERS", "BOJ"] } ] }""";

        // The template's title is returned and then used as its name when loading.
        var name = await repository.AddFormTemplateAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), "releve.json");

        Assert.Equal("Relevé 2024/25", name);
        Assert.Equal("Relevé 2024/25", Assert.Single(repository.GetFormTemplates()).Title);
        var form = repository.GetFormTemplate(name!)!;
        Assert.Equal("3", form.Version);
        Assert.Equal(new[] { "ERS", "BOJ" }, Assert.Single(form.Questions).Choices);
        Assert.Null(repository.GetFormTemplate("Absent"));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""[ { "title": "Liste", "questions": [ { "type": "text" } ] } ]""")]
    [InlineData("""{ "title": "Sans questions", "questions": [] }""")]
    [InlineData("""{ "questions": [ { "type": "text" } ] }""")]
    public async Task A_json_that_is_not_a_form_is_refused(string json)
    {
        var repository = Templates();

        Assert.Null(await repository.AddFormTemplateAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), "x.json"));
        Assert.Empty(repository.GetFormTemplates());
    }

    [Fact]
    public async Task Sync_imports_active_forms_and_removes_absent_or_inactive_ones_with_their_images()
    {
        var repository = Templates();
        // Only the three active forms are imported. The inactive form 4 is left out.
        Assert.Equal(3, await repository.ImportForms(new List<Form>
        {
            Template("1", "Coupe", 5), Template("2", "Plantation", 7, nestedImageId: 8), Template("3", "Voirie", 9),
            Template("4", "Ancien", 11, active: false),
        }));
        // Compared with what was imported, form 1 is unchanged, form 2 is now inactive and form 3
        // is absent, while form 9 is new.
        var portal = new List<Form> { Template("1", "Coupe", 5), Template("2", "Plantation", 7, active: false), Template("9", "Voirie", 19) };
        var images = new RecordingQuestionImages();

        repository.DeleteQuestionImagesForRemovedForms(portal, images);
        // Images 7 and 8 (form 2 and its nested question) and 9 (form 3) are deleted. Form 9's
        // image 19 is not, since that form was never stored.
        Assert.Equal(new[] { 7, 8, 9 }, images.Deleted.Order());

        // A null portal list removes nothing. The real list removes forms 2 and 3.
        Assert.Equal(0, repository.RemoveNotActiveForms(null));
        Assert.Equal(2, repository.RemoveNotActiveForms(portal));
        Assert.Equal("Coupe", Assert.Single(repository.GetFormTemplates()).Title);
    }

    [Fact]
    public async Task A_picked_template_file_is_saved_and_a_bad_one_refused()
    {
        var repository = Templates();
        var service = new FileOperationService(repository);
        var file = Path.Combine(_folder, "coupe.json");

        // With nothing picked, the result is null.
        Assert.Null(await service.PickAndSaveFileAsync());

        File.WriteAllText(file, """{ "title": "Coupe", "questions": [ { "type": "text" } ] }""");
        FilePicker.Default.PickedFile = new FileResult(file);
        Assert.Equal("Coupe", await service.PickAndSaveFileAsync());
        Assert.NotNull(repository.GetFormTemplate("Coupe"));

        File.WriteAllText(file, "{ }");
        // A picked .json file that is not a valid form throws instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(service.PickAndSaveFileAsync);

        // A file that is not .json yields null.
        FilePicker.Default.PickedFile = new FileResult(Path.Combine(_folder, "coupe.txt"));
        Assert.Null(await service.PickAndSaveFileAsync());
    }

    [Fact]
    public void Deleting_the_backup_form_deletes_its_images_and_clears_the_backup_settings()
    {
        var image = WriteImage(Path.Combine("Images", "backup", "c.jpg"));
        var backup = Path.Combine(DirectoryConst.AppDataDirectory, "FormBackup.json");
        File.WriteAllText(backup, SavedForm("Images/backup/c.jpg"));
        // Both backup settings are set, so that clearing them can be checked.
        AppSettings.SavedBackup = true;
        AppSettings.BackedFormName = "Inventaire";

        new FileOperationService(Templates()).DeleteBackupForm();

        Assert.False(File.Exists(backup));
        Assert.False(File.Exists(image));
        Assert.False(AppSettings.SavedBackup);
        Assert.Equal(string.Empty, AppSettings.BackedFormName);
    }

    [Fact]
    public async Task Ips_queries_read_the_shipped_database_copied_to_app_data()
    {
        // The shipped database asset is copied to the given path before querying.
        var ips = new IpsService(Path.Combine(_folder, "ips.db"), DirectoryConst.IPS_DATABASE_ASSET_NAME);

        Assert.Contains("Maladie corticale du hêtre", await ips.GetDefautsAsync());
        Assert.Equal(new[] { "Blessure mineure", "Branche morte" }, (await ips.GetDefautsAsync("ERS", "C")).Order());
        Assert.Equal(new[] { "Blessure mineure", "Carie du tronc", "Cime morte", "Chancre nectrien" }.Order(), (await ips.GetDefautsAsync("BOJ")).Order());
        Assert.Equal(new[] { "Carie du tronc", "Chancre eutypelléen", "Cime morte", "Maladie corticale du hêtre", "Polypore amadouvier" }.Order(),
            (await ips.GetDefautsAsync(null, "M")).Order());
        Assert.True(File.Exists(Path.Combine(_folder, "ips.db")));

        Assert.Equal("M", await ips.GetMscrForDefautAsync("Carie du tronc"));
        Assert.Equal("C", await ips.GetMscrForDefautAsync("Blessure mineure", "ERS"));
        // Without a species, Blessure mineure gives null, while with ERS its class is C.
        Assert.Null(await ips.GetMscrForDefautAsync("Blessure mineure"));
        Assert.Null(await ips.GetMscrForDefautAsync("Inconnu", "ERS"));
        Assert.Null(await ips.GetMscrForDefautAsync(" "));

        // A missing asset gives an empty list and null rather than an exception.
        var missing = new IpsService(Path.Combine(_folder, "none.db"), "absent.ips");
        Assert.Empty(await missing.GetDefautsAsync());
        Assert.Null(await missing.GetMscrForDefautAsync("Carie du tronc"));
    }
}
