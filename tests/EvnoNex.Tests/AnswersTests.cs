/*
 * Drives the app's Answers tab as a user does, through SurveyApp, using filled-form files written
 * straight into DirectoryConst.FilledDirectory. Write builds each file in the shape and with the
 * file name the survey produces. ShowEntries opens the tab and waits for its first load, and Open
 * selects a row and waits for the review page to load that form. The tests then tap toolbar items
 * and buttons, and check both the view models and the files on disk. The sync test also signs in
 * to the portal that PortalFixture shares across the class.
 */
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using EvnoNex.Views.Questions;
using Microsoft.Extensions.DependencyInjection;

namespace EvnoNex.Tests;

/// <summary>The Answers tab, the review of a filled form and the edit of one answer, used as the user does.</summary>
public class AnswersTests : IClassFixture<PortalFixture>, IDisposable
{
    private readonly PortalFixture _portal;

    /// <summary>
    /// Dispose runs first so that a directory left by an earlier test is wiped. xUnit builds a new
    /// instance for each test, so every test starts from an empty, existing folder, and Dispose
    /// clears it again afterwards.
    /// </summary>
    public AnswersTests(PortalFixture portal)
    {
        _portal = portal;
        Dispose();
        Directory.CreateDirectory(DirectoryConst.FilledDirectory);
    }

    public void Dispose()
    {
        if (Directory.Exists(DirectoryConst.FilledDirectory))
            Directory.Delete(DirectoryConst.FilledDirectory, true);
    }

    /// <summary>A filled form saved as the survey saves it: two questions, two instances of a collection, one more question.</summary>
    private static string Write(string id, string type, string date, bool uploaded = false)
    {
        // The name carries the id, form type, finish date and upload flag; uploaded: true gives
        // UP-1, otherwise UP-0.
        var path = Path.Combine(DirectoryConst.FilledDirectory, $"EvnoNex_ID-{id}-TYPE-{type}-DATE-{date}-UP-{(uploaded ? 1 : 0)}.json");
        // In the $$ raw string only doubled braces interpolate, so {{id}} becomes the placette
        // answer and single braces stay JSON. Question fin has no result, which the cancel check
        // in the second test relies on.
        File.WriteAllText(path, $$"""
            { "form": { "id": "7", "title": "{{type}}", "createdTime": "2024-05-02T07:55:00", "questions": [
              { "name": "placette", "description": "Placette", "type": "text", "required": true, "identifier": true, "result": "{{id}}" },
              { "name": "pente", "type": "decimal", "result": "3.5" },
              { "name": "arbres", "type": "collection_introduction", "description": "Arbres" },
              { "name": "essence", "type": "text", "result": "Érable", "_collectionParent": "arbres", "_collectionParentDescription": "Arbres", "_collectionInstance": 0 },
              { "name": "essence", "type": "text", "result": "Bouleau", "_collectionParent": "arbres", "_collectionParentDescription": "Arbres", "_collectionInstance": 1 },
              { "name": "fin", "type": "text" } ] } }
            """);
        return path;
    }

    private static async Task<(EntriesPage, EntriesViewModel)> ShowEntries(SurveyApp app)
    {
        var page = app.ShowTab<EntriesPage>();
        var entries = (EntriesViewModel)page.BindingContext!;
        // Waits for loading to end and for the filter sheet to be present, since the first test
        // looks the sheet up right after this returns.
        await SurveyApp.Until(() => !entries.IsLoading && page.Find<EntriesFilterSheetFragment>().Any());
        SurveyApp.BindItems(page);
        return (page, entries);
    }

    private static async Task<EditFormViewModel> Open(SurveyApp app, EntriesPage page, FilledForm form)
    {
        // Selecting a row is what opens it. The next line expects the shell to be on EditFormPage
        // at once, while the form itself loads asynchronously, hence the wait.
        page.Find<CollectionView>().Single().SelectedItem = form;
        var review = (EditFormViewModel)Assert.IsType<EditFormPage>(app.Shell.CurrentPage).BindingContext!;
        await SurveyApp.Until(() => review.Form != null);
        return review;
    }

    /// <summary>
    /// Space-joined names in list order, so one assertion checks both content and sort, e.g. "A7 P2
    /// P1".
    /// </summary>
    private static string Names(EntriesViewModel entries) => string.Join(" ", entries.FilledForms.Select(f => f.Name));

    [Fact]
    public async Task Filled_forms_are_listed_newest_first_sorted_from_the_sheet_and_a_ticked_one_deleted_with_its_file()
    {
        // The three forms differ in id, type and finish date, so each sort key gives its own
        // order.
        Write("P2", "Inventaire", "2024-05-02_08:00:00");
        var releve = Write("A7", "Relevé", "2024-05-03_08:00:00");
        Write("P1", "Martelage", "2024-05-01_08:00:00", uploaded: true);
        // A first app taps the sort button before its list has loaded; the test only requires that
        // this does not throw, then works with a fresh app.
        new SurveyApp().ShowTab<EntriesPage>().ToolbarItems[0].SendClicked(); // tapped as soon as the tab shows
        var (page, entries) = await ShowEntries(new SurveyApp());
        // Newest finish date first: A7, then P2, then P1.
        Assert.Equal("A7 P2 P1", Names(entries));
        Assert.False(entries.IsEmpty);

        var sheet = page.Find<EntriesFilterSheetFragment>().Single();
        // Expected orders: by name A7 P1 P2; by type Inventaire (P2), Martelage (P1), Relevé (A7);
        // by date oldest first, P1 P2 A7. Each round opens the sheet, picks an option and checks
        // that the sheet closes.
        foreach (var (option, order) in new[] { (AppResources.SortNameAscending, "A7 P1 P2"), (AppResources.SortTypeAscending, "P2 P1 A7"), (AppResources.SortDateAscending, "P1 P2 A7") })
        {
            page.ToolbarItems[0].SendClicked();
            Assert.True(sheet.IsVisible);
            sheet.Find<Button>().Single(b => b.Text == option).SendClicked();
            Assert.False(sheet.IsVisible);
            Assert.Equal(order, Names(entries));
        }

        SurveyApp.BindItems(page);
        page.Find<CheckBox>().Single(c => c.BindingContext is FilledForm { Name: "A7" }).IsChecked = true;
        // Declining the confirmation must leave the file in place; the prompt counts the one
        // ticked form.
        page.AlertAnswer = false;
        page.ToolbarItems[1].SendClicked();
        Assert.Equal(string.Format(AppResources.DeleteFilledForms, 1), page.LastAlert?.Message);
        Assert.True(File.Exists(releve));
        // Accepting deletes A7 and its file; the remaining list keeps the date-ascending sort
        // chosen last, P1 then P2.
        page.AlertAnswer = true;
        page.ToolbarItems[1].SendClicked();
        await SurveyApp.Until(() => Names(entries) == "P1 P2");
        Assert.False(File.Exists(releve));
    }

    [Fact]
    public async Task A_form_opened_from_the_list_shows_its_header_and_groups_and_an_edited_answer_is_saved_into_its_file()
    {
        var path = Write("P2", "Inventaire", "2024-05-02_08:00:00");
        var app = new SurveyApp();
        var (entries, list) = await ShowEntries(app);
        var filled = list.FilledForms.Single();
        var review = await Open(app, entries, filled);
        var page = (EditFormPage)app.Shell.CurrentPage!;

        // Header: the created time is the file's createdTime shown to the minute, and the finished
        // time matches the list row. The form is not yet updated and, not being uploaded (UP-0),
        // can be edited.
        Assert.Equal(("7", "Inventaire", "2024-05-02 07:55", filled.Time, false, true),
            (review.Form!.Id, review.Form.Title, review.CreatedTime, review.FinishedTime, review.Updated, review.CanEditForm));
        // Groups as "description:names": the two plain questions before the collection share one
        // group with no description, and the introduction question is in no group. Each collection
        // instance forms its own group under Arbres, and fin starts a new plain group.
        Assert.Equal(new[] { ":placette pente", "Arbres:essence", "Arbres:essence", ":fin" },
            review.QuestionGroups.Select(g => $"{g.CollectionDescription}:{string.Join(" ", g.Questions.Select(q => q.Name))}"));

        // Binds the page's items before each lookup, as the review may have reloaded them, then
        // taps the edit button bound to the named question.
        void Edit(string name)
        {
            SurveyApp.BindItems(page);
            page.Find<Button>().Single(b => b.BindingContext is QuestionModel q && q.Name == name).SendClicked();
        }
        Edit("placette");
        var answerPage = Assert.IsType<EditAnswerPage>(app.Shell.CurrentPage);
        var answer = (EditAnswerViewModel)answerPage.BindingContext!;
        var editor = Assert.IsType<TextQuestion>(answer.QuestionView).FindByName<Editor>("TextEditor");
        Assert.Equal("P2", editor.Text);
        var confirm = answerPage.Find<Button>().Single(b => b.Text == AppResources.Confirm);

        // An empty answer to the required identifier fails validation: the page stays open and the
        // file still holds P2.
        editor.Text = "";
        confirm.SendClicked();
        Assert.Equal((true, AppResources.ValidationErrorTextEmpty), (answer.IsInvalid, answer.ValidationMessage));
        Assert.Same(answerPage, app.Shell.CurrentPage);
        Assert.Equal("P2", (await Form.LoadSavedFormAsync(path)).Questions[0].Result);

        // A valid answer is written to the file, and the shell returns to the review. The review
        // then shows Updated and the saved UpdatedTime to the minute.
        editor.Text = "P2-B";
        confirm.SendClicked();
        await SurveyApp.Until(() => app.Shell.CurrentPage == page && review.Updated && !review.IsLoading); // reloaded from the file
        var saved = await Form.LoadSavedFormAsync(path);
        Assert.Equal("P2-B", saved.Questions[0].Result);
        Assert.Equal(saved.UpdatedTime!.Value.ToString("yyyy-MM-dd HH:mm"), review.UpdatedTime);

        // Cancelling discards the typed "fini". Questions[5] is fin in the file (placette, pente,
        // arbres, two essence, fin), and it stays without a result.
        Edit("fin");
        ((EditAnswerViewModel)app.Shell.CurrentPage!.BindingContext!).QuestionView!.FindByName<Editor>("TextEditor").Text = "fini";
        app.Shell.CurrentPage.Find<Button>().Single(b => b.Text == AppResources.Cancel).SendClicked();
        Assert.Same(page, app.Shell.CurrentPage);
        await SurveyApp.Until(() => !review.IsLoading);
        Assert.Null((await Form.LoadSavedFormAsync(path)).Questions[5].Result);
    }

    [Fact]
    public async Task Sync_from_the_list_uploads_the_forms_which_then_open_read_only()
    {
        Write("P2", "Inventaire", "2024-05-02_08:00:00");
        // A fresh folder under TestEnvironment.Root keeps templates fetched during sync apart from
        // other tests.
        var templates = new FormTemplateRepository(Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N")));
        // The extra registrations point the app at the fixture's portal URL and at that
        // repository.
        var app = new SurveyApp(s => s.AddSingleton(new ApiSettings { BaseUrl = _portal.Url }).AddSingleton<IFormTemplateRepository>(templates));
        await PortalSyncTests.SignIn(Shell.Services!);
        var (page, entries) = await ShowEntries(app);
        Assert.True(entries.Connected);

        // The sync button has no text, so it is found by its icon file.
        page.Find<Button>().Single(b => b.ImageSource is FileImageSource { File: "sync_24dp_e3e3e3.png" }).SendClicked();
        // Waits for both the closing alert and the uploaded flag of the single form.
        await SurveyApp.Until(() => app.Shell.LastAlert != null && entries.FilledForms.Single().IsUploaded);
        Assert.Equal((AppResources.EvnoNex, string.Format(AppResources.SyncSuccess, 2, 1)), app.Shell.LastAlert);

        SurveyApp.BindItems(page);
        // Once uploaded, the form opens in the review without edit rights.
        Assert.False((await Open(app, page, entries.FilledForms.Single())).CanEditForm);
    }
}
