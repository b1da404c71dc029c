/*
 * Drives the app's home tab through the SurveyApp harness the way a user would. Each test saves
 * template JSON into its own folder through FormTemplateRepository, starts the app with that
 * repository registered, and waits until MainPageViewModel has finished loading and selected an
 * item. Tests then press card buttons, toggle between carousel and grid, move the carousel or
 * change the simulated display, and check the view model's items, selection and widths and the
 * shell's current page. AppSettings and the display are static state shared between tests, so the
 * constructor and Dispose put them back to known values.
 */
using System.Text;
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using EvnoNex.Views.Questions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;

namespace EvnoNex.Tests;

/// <summary>The home tab (MainPage with its carousel and grid) used as the user does, on templates of its own folder.</summary>
public class MainPageTests : IClassFixture<PortalFixture>, IDisposable
{
    /// <summary>
    /// Two templates. The first has a version and two questions; the second has no version and one
    /// question. The expected list order (Coupe first) and a null VersionText can therefore both be
    /// checked.
    /// </summary>
    private static readonly string[] Both =
    {
        """{ "title": "Placettes", "version": "3", "questions": [ { "name": "placette", "type": "text" }, { "name": "tiges", "type": "integer" } ] }""",
        """{ "title": "Coupe", "questions": [ { "name": "volume", "type": "integer" } ] }""",
    };

    private readonly PortalFixture _portal;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder and
    /// never sees another test's templates.
    /// </summary>
    private readonly string _folder = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"));
    private readonly FormTemplateRepository _templates;

    public MainPageTests(PortalFixture portal)
    {
        _portal = portal;
        _templates = new FormTemplateRepository(Path.Combine(_folder, "templates"));
        // Carousel is reset because the view mode is persisted, and a grid left by an earlier test
        // would change what Home shows first.
        AppSettings.LastViewMode = "Carousel";
        // An empty LastForm makes the first listed item the selected one.
        AppSettings.LastForm = "";
    }

    public void Dispose()
    {
        // Removes any backup form a test's survey left behind, so the next test starts with no
        // card showing a backup.
        new FileOperationService(_templates).DeleteBackupForm();
        AppSettings.LastViewMode = "Carousel";
        // Restores the portrait display (1080×2400 px at density 2.625) that the rotation tests
        // replace with landscape.
        DeviceDisplay.Current.MainDisplayInfo = new DisplayInfo(1080, 2400, 2.625);
    }

    /// <summary>Saves the templates as an import does, then starts the app on its home tab and waits for the list.</summary>
    private async Task<(SurveyApp App, MainPage Page, MainPageViewModel Vm)> Home(string[] templates, Action<IServiceCollection>? more = null)
    {
        // Each template goes through the same import path the app uses, from a UTF-8 stream with
        // the same file name.
        foreach (var json in templates)
            await _templates.AddFormTemplateAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), "form.json");
        // The app gets this test's repository as a singleton, so it lists exactly these templates;
        // `more` runs afterwards so a test can add or override services.
        var app = new SurveyApp(s => { s.AddSingleton<IFormTemplateRepository>(_templates); more?.Invoke(s); });
        var page = app.Home();
        var vm = (MainPageViewModel)page.BindingContext!;
        // Loading is asynchronous, so both conditions are needed: an item may be selected while a
        // reload is still running.
        await SurveyApp.Until(() => vm.SelectedFormItem != null && !vm.IsLoading);
        return (app, page, vm);
    }

    /// <summary>Leaves the survey with the back button and waits for the home tab to list the templates again.</summary>
    private static async Task GoHome(SurveyApp app, MainPageViewModel vm)
    {
        // Snapshot of the current items. The reload counts as done when the list has the same
        // count but none of the earlier items remain under FormItem's equality, which means the
        // list was rebuilt.
        var listed = vm.FormItems.ToList();
        app.Page.SendBackButtonPressed();
        await SurveyApp.Until(() => !vm.IsLoading && vm.FormItems.Count == listed.Count && !vm.FormItems.Intersect(listed).Any());
    }

    /// <summary>A button of a form's card in the view shown (its items as its ItemsSource binding gives them).</summary>
    private static Button CardButton(MainPageViewModel vm, string form, string text)
    {
        // Exactly one ItemsView must exist in the shown form view; Single fails the test
        // otherwise.
        var items = ((View)vm.CurrentFormView!).Find<ItemsView>().Single();
        // ItemsSource is set directly from the view model so the item templates are created and
        // their buttons can be found.
        items.ItemsSource = vm.FormItems;
        // The button is chosen by both its text and the Name of the FormItem bound to it, because
        // every card has its own Start/Continue buttons.
        return items.Find<Button>().Single(b => b.Text == text && ((FormItem)b.BindingContext!).Name == form);
    }

    /// <summary>
    /// The same named button switches carousel to grid and back.
    /// </summary>
    private static void Toggle(MainPage page) => page.FindByName<Button>("ToggleViewButton").SendClicked();

    [Fact]
    public async Task The_templates_on_the_device_are_listed_and_the_chosen_view_is_kept()
    {
        var (_, page, vm) = await Home(Both);

        // Placettes' version "3" shows as "Version 3", while Coupe's missing version gives null.
        // The question counts are 1 and 2, and no template has a backup yet.
        Assert.Equal(new[] { ("Coupe", 1, (string?)null, false), ("Placettes", 2, "Version 3", false) },
            vm.FormItems.Select(f => (f.Name, f.QuestionCount, f.VersionText, f.HasBackup)));
        Assert.IsType<CarouselFormView>(vm.CurrentFormView);
        Toggle(page);
        Assert.True(vm.IsGridView);
        Assert.IsType<GridFormView>(vm.CurrentFormView);

        // A second SurveyApp over the same folder reads the persisted view mode, so it opens on
        // the grid.
        var (_, _, again) = await Home(Both); // the app started again
        Assert.IsType<GridFormView>(again.CurrentFormView);

        // An empty active list removes every template from the repository.
        _templates.RemoveNotActiveForms(new List<Form>()); // as a sync that removes them all
        page.SendDisappearing();
        // The appear/disappear pair triggers a reload. Leaving again at once checks that a reload
        // cut short by disappearing still finishes.
        page.SendAppearing();
        page.SendDisappearing(); // left again at once, before its delay is over
        // The reload must show no items and end the loading state.
        await SurveyApp.Until(() => vm.FormItems.Count == 0 && !vm.IsLoading);
        // Gives any delayed work a moment to run before the display change.
        await Task.Delay(100);
        DeviceDisplay.Current.MainDisplayInfo = new DisplayInfo(2400, 1080, 2.625);
        // After the page has disappeared, the landscape change no longer recalculates the width:
        // it stays at 1080/2.625 ≈ 411.43, not 2400/2.625/2 ≈ 457.14. With no templates, nothing
        // is selected.
        Assert.Equal((null, 1080 / 2.625), (vm.SelectedFormItem, vm.CarouselContentWidth));
    }

    [Fact]
    public async Task Starting_a_form_opens_the_survey_page_on_its_first_question()
    {
        var (app, _, vm) = await Home(Both);

        // Coupe has no backup, so its card shows Start.
        CardButton(vm, "Coupe", "Start").SendClicked();

        await app.OnSurveyPage();
        Assert.Equal("volume", app.Vm.CurrentQuestion!.Name);
        // Coupe's only question is the integer "volume", so the survey opens on the
        // IntegerQuestion view.
        Assert.IsType<IntegerQuestion>(app.Vm.CurrentQuestionView);
    }

    [Fact]
    public async Task Continuing_resumes_the_backup_at_its_question_and_starting_another_form_drops_the_backup()
    {
        // Vide is imported straight into the repository with no questions, and is listed after
        // Coupe and Placettes.
        await _templates.ImportForms(new List<Form> { new() { Title = "Vide" } }); // a template with no questions, as a sync can bring
        var (app, page, vm) = await Home(Both);
        Toggle(page);
        CardButton(vm, "Placettes", "Start").SendClicked();
        await app.OnSurveyPage();
        // The first Placettes question is a text question answered through its editor.
        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "P4";
        app.Next();
        // The integer answer is typed but the survey is not advanced, so the backup must keep an
        // answer still in the entry.
        app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text = "7";
        var left = app.Vm.CurrentQuestionView;
        // Going back saves a backup and rebuilds the home list.
        await GoHome(app, vm);
        // List order is Coupe, Placettes, Vide; only Placettes has a backup.
        Assert.Equal(new[] { false, true, false }, vm.FormItems.Select(f => f.HasBackup));
        // Back to the carousel, where Vide's Start button stays enabled.
        Toggle(page);
        CardButton(vm, "Vide", "Start").SendClicked(); // the carousel does not disable it: starting it is refused
        // The refused start keeps the shell on MainPage and leaves the Placettes backup in place.
        Assert.IsType<MainPage>(app.Shell.CurrentPage);
        Assert.True(AppSettings.SavedBackup);

        CardButton(vm, "Placettes", "Continue").SendClicked();

        // Continue must reopen the survey on the same question view that was left.
        await app.OnSurveyPage(left);
        Assert.Equal("7", app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text);
        await GoHome(app, vm);
        // Starting a different form while a backup exists discards it, as the SavedBackup check
        // below shows.
        CardButton(vm, "Coupe", "Start").SendClicked();
        await app.OnSurveyPage();
        Assert.Equal("volume", app.Vm.CurrentQuestion!.Name);
        Assert.False(AppSettings.SavedBackup);
    }

    [Fact]
    public async Task The_form_swiped_to_or_tapped_is_selected_and_shown_again_on_the_next_visit()
    {
        var (_, _, vm) = await Home(Both);
        // With no LastForm stored, the first item (Coupe) is the selected one.
        Assert.Equal(new[] { true, false }, vm.FormItems.Select(f => f.IsSelected));

        ((View)vm.CurrentFormView!).Find<CarouselView>().Single().Position = 1;

        // Moving the carousel to position 1 selects Placettes. It also updates the header version
        // text and persists LastForm.
        Assert.Equal(("Placettes", "Version 3", "Placettes"), (vm.SelectedItem, vm.VersionText, AppSettings.LastForm));
        Assert.Equal(new[] { false, true }, vm.FormItems.Select(f => f.IsSelected));
        // A new app restores the persisted form as the carousel position and selected item.
        var (_, page, again) = await Home(Both);
        Assert.Equal((1, "Placettes"), (again.CarouselPosition, again.SelectedFormItem!.Name));

        Toggle(page);
        ((View)again.CurrentFormView!).Find<CollectionView>().Single().SelectedItem = again.FormItems[0];

        // In the grid, selecting Coupe through the CollectionView moves the selection flags and
        // LastForm along with it.
        Assert.Equal(new[] { true, false }, again.FormItems.Select(f => f.IsSelected));
        Assert.Equal("Coupe", AppSettings.LastForm);
    }

    [Fact]
    public async Task Turning_the_phone_sideways_narrows_the_cards_hides_the_logo_and_puts_the_grid_in_two_columns()
    {
        var (_, page, vm) = await Home(Both);
        // In portrait the card width is the screen width in device-independent units: 1080 / 2.625
        // ≈ 411.43, compared to three decimals.
        Assert.Equal(1080 / 2.625, vm.CarouselContentWidth, 3);

        DeviceDisplay.Current.MainDisplayInfo = new DisplayInfo(2400, 1080, 2.625);

        // In landscape the card takes half the wider side: 2400 / 2.625 / 2 ≈ 457.14.
        Assert.Equal(2400 / 2.625 / 2, vm.CarouselContentWidth, 3);
        Assert.False(page.FindByName<Image>("LogoImage").IsVisible);
        Toggle(page);
        // The grid created after rotation lays its items out in two columns.
        Assert.Equal(2, Assert.IsType<GridItemsLayout>(((View)vm.CurrentFormView!).Find<CollectionView>().Single().ItemsLayout).Span);
    }

    [Fact]
    public async Task Sync_as_the_signed_in_user_brings_the_portals_new_template_into_the_list()
    {
        // The local copy has version "1.0". After the sync the list shows the portal's newer
        // version instead.
        var placette = """{ "id": "inv-placette", "title": "Inventaire de placette-échantillon", "version": "1.0", "questions": [ { "name": "no_placette", "type": "text" } ] }""";
        // The API points at the fixture's server, and filled forms go to this test's folder so the
        // sync has its own export source.
        var (app, page, vm) = await Home(new[] { placette }, s => s
            .AddSingleton(new ApiSettings { BaseUrl = _portal.Url })
            .AddSingleton<IFilledFormRepository>(new FilledFormRepository(Path.Combine(_folder, "filled"), new FileOperationService(_templates))));
        Assert.False(vm.Connected);

        // SignIn stores credentials and refreshes the app's authentication service, whose state
        // change the view model reflects as Connected.
        await PortalSyncTests.SignIn(app.Services);
        Assert.True(vm.Connected);
        // The sync button has no text, so it is found by its image file.
        page.Find<Button>().Single(b => b.ImageSource is FileImageSource { File: "sync_24dp_e3e3e3.png" }).SendClicked();

        // The sync ends with an alert; the test waits for it and for loading to finish.
        await SurveyApp.Until(() => app.Shell.LastAlert != null && !vm.IsLoading);
        Assert.Equal((AppResources.EvnoNex, "2 form(s) imported"), app.Shell.LastAlert);
        // Sync replaced the local template with the portal's version and added the second active
        // portal form.
        Assert.Equal(new[] { ("Inventaire de placette-échantillon", (string?)"Version 1.2"), ("Martelage en érablière", "Version 2.0") },
            vm.FormItems.Select(f => (f.Name, f.VersionText)));
    }
}
