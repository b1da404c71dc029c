/*
 * These tests drive survey screens through the SurveyApp harness, with faked device APIs for
 * location, photos, barcodes, permissions and started Android activities. Each test starts a
 * survey from inline JSON, finds named controls on the current question view and fires their
 * clicks or taps. It then checks the view model's validation message, the current view, and the
 * result that Finish saves. Asynchronous work such as the location averaging, photo picking and
 * database defect lists is awaited with SurveyApp.Until polling. The fakes are static, so Dispose
 * resets them after every test.
 */
using System.Collections.ObjectModel;
using Camera.MAUI;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using EvnoNex.Views;
using EvnoNex.Views.Fragments;
using EvnoNex.Views.Questions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;
using AndroidApp = Android.App.Application;

namespace EvnoNex.Tests;

public class DeviceQuestionTests : IDisposable
{
    /// <summary>
    /// Clears the static fakes so that a location, photo, permission status or started activity set
    /// by one test is not seen by the next.
    /// </summary>
    public void Dispose()
    {
        Geolocation.Default.Location = null;
        MediaPicker.Default.Photo = null;
        Permissions.Statuses.Clear();
        AndroidApp.Context.StartedActivities.Clear();
    }

    [Fact]
    public async Task A_location_comes_from_the_device_alone_or_averaged_and_is_refused_without_one()
    {
        var app = new SurveyApp();
        await app.Start("""{ "title": "Localisation", "questions": [ { "name": "gps", "type": "location", "required": true }, { "name": "note", "type": "text" } ] }""");
        var view = app.View<LocationQuestion>();

        // No Location is set yet, so the click yields no coordinates and the required question
        // refuses Next with the empty-location message.
        view.FindByName<Button>("GetLocationButton").SendClicked();
        app.Next();
        Assert.Equal(AppResources.ValidationErrorLocationEmpty, app.Vm.ValidationMessage);

        // The third argument is the altitude.
        Geolocation.Default.Location = new Location(46.81234, -71.2, 52);
        view.FindByName<Button>("GetLocationButton").SendClicked();
        // The entry shows the latitude followed by a degree sign.
        Assert.Equal("46.81234 °", view.FindByName<Entry>("LatitudeEntry").Text);

        // Average mode with a count of 2 makes StartButton collect two readings, taking the
        // current 46.81234 as the first.
        view.FindByName<CheckBox>("AverageModeCheckBox").IsChecked = true;
        view.FindByName<Entry>("PointCountEntry").Text = "2";
        view.FindByName<Button>("StartButton").SendClicked();
        // Changing the fake after Start gives the second reading a different latitude, so the
        // average can be checked.
        Geolocation.Default.Location = new Location(46.81236, -71.2, 52); // the second point
        app.Next(); // refused while the points are collected
        Assert.Same(view, app.Vm.CurrentQuestionView);
        // Waits until navigation is allowed again and the result is a Coordinates with PointCount
        // 2.
        await SurveyApp.Until(() => app.Vm.CanNavigate && app.Vm.CurrentQuestion!.Result is Coordinates { PointCount: 2 });
        Assert.Equal(string.Format(AppResources.LocationPointsCollected, 2), view.FindByName<Label>("CountdownLabel").Text);
        // (46.81234 + 46.81236) / 2 = 46.81235, compared to 9 decimal places.
        Assert.Equal(46.81235, ((Coordinates)app.Vm.CurrentQuestion!.Result!).Latitude, 9);
        Assert.Equal("46.81235 °", view.FindByName<Entry>("LatitudeEntry").Text);

        // Once the averaged result is in place, Next goes to the following text question.
        app.Next();
        app.View<TextQuestion>();
    }

    [Fact]
    public async Task Photos_from_camera_and_gallery_one_deleted_viewed_full_screen_are_kept_with_the_filled_form()
    {
        // An 8x6 JPEG that SkiaSharp can decode, returned by the fake picker for the camera
        // button.
        var photo = Path.Combine(TestEnvironment.Root, "photo.jpg");
        using (var bitmap = new SKBitmap(8, 6))
            File.WriteAllBytes(photo, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        MediaPicker.Default.Photo = new FileResult(photo);
        var app = new SurveyApp();
        await app.Start("""{ "title": "Photos", "questions": [ { "name": "photos", "type": "image", "required": true } ] }""");
        var view = app.View<ImageQuestion>();
        // The question's Result is the collection the view edits, so the test can watch its count.
        var paths = (ObservableCollection<string>)app.Vm.CurrentQuestion!.Result!;

        view.FindByName<Button>("CameraBtn").SendClicked();
        await SurveyApp.Until(() => paths.Count == 1);
        // A file with an image extension whose content cannot be decoded, picked through the
        // gallery button.
        File.WriteAllText(Path.Combine(TestEnvironment.Root, "scan.heic"), "not decodable here");
        MediaPicker.Default.Photo = new FileResult(Path.Combine(TestEnvironment.Root, "scan.heic"));
        view.FindByName<Button>("FileBtn").SendClicked();
        await SurveyApp.Until(() => paths.Count == 2);
        Assert.All(paths, path => Assert.True(File.Exists(path))); // the undecodable one kept as it came

        var images = view.FindByName<CollectionView>("ImageCollection");
        // With items set, Find reaches each item's delete Button and Image.
        images.ItemsSource = paths; // what its ItemsSource binding gives
        var (deleted, kept) = (paths[0], paths[1]);
        // The first item's delete button removes its path from the collection and also deletes the
        // file.
        images.Find<Button>().First().SendClicked();
        Assert.Equal(new[] { kept }, paths);
        Assert.False(File.Exists(deleted));

        // Tapping the remaining image opens FullscreenImagePage on the kept file.
        images.Find<TapGestureRecognizer>().Single().SendTapped(images.Find<Image>().Single());
        var viewer = Assert.IsType<FullscreenImagePage>(app.Shell.CurrentPage);
        Assert.Equal(kept, ((FileImageSource)viewer.Find<Image>().Single().Source!).File);
        // The viewer's only button closes it, returning to the same question view.
        viewer.Find<Button>().Single().SendClicked();
        Assert.Same(app.Page, app.Shell.CurrentPage);
        Assert.Same(view, app.Vm.CurrentQuestionView);

        // Finish saves the form, and the kept photo is moved into the app data images directory.
        var saved = Assert.Single((ObservableCollection<string>)(await app.Finish("Photos")).Questions[0].Result!);
        Assert.StartsWith(DirectoryConst.AppDataImagesDirectory, saved);
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public async Task A_barcode_scanned_on_the_scanner_page_returns_into_the_question()
    {
        var app = new SurveyApp();
        await app.Start("""{ "title": "Codes", "questions": [ { "name": "code", "type": "barcode", "required": true } ] }""");
        // The required barcode question refuses Next while it has no code.
        app.Next();
        Assert.Equal(AppResources.ValidationErrorBarcodeEmpty, app.Vm.ValidationMessage);

        app.View<BarcodeQuestion>().FindByName<Button>("ButtonScan").SendClicked();
        var camera = Assert.IsType<BarcodeScannerPage>(app.Shell.CurrentPage).Find<CameraView>().Single();
        // With a front and a back camera offered, the scanner starts and picks the back one.
        camera.LoadCameras(new CameraInfo { Position = CameraPosition.Front }, new CameraInfo { Position = CameraPosition.Back });
        Assert.True(camera.IsStarted);
        Assert.Equal(CameraPosition.Back, camera.Camera!.Position);
        // A detection closes the scanner page, stops the camera and adds the text to the
        // question's list.
        camera.SendBarcodeDetected(new ZXing.Result("0123456789012", null, null, ZXing.BarcodeFormat.EAN_13));

        Assert.Same(app.Page, app.Shell.CurrentPage);
        Assert.False(camera.IsStarted);
        Assert.Equal(new[] { "0123456789012" }, (ObservableCollection<string>)app.View<BarcodeQuestion>().FindByName<CollectionView>("EntryCollection").ItemsSource!);
        var form = await app.Finish("Codes");
        Assert.Equal(new[] { "0123456789012" }, (ObservableCollection<string>)form.Questions[0].Result!);
    }

    /// <summary>Taps a stem field and clicks a value in the picker fragment it opens.</summary>
    private static void Pick<TFragment>(SurveyApp app, Grid fields, string field, string value) where TFragment : ValuePickerFragment
    {
        // The field's label sits two levels below the Border that carries the tap recognizer.
        var border = (Border)fields.Find<Label>().Single(l => l.Text == field).Parent!.Parent!;
        border.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(border);
        // Only the fragment of that type that the tap made visible is used.
        var fragment = app.Page.Find<TFragment>().Single(f => f.IsVisible);
        fragment.Find<Button>().Single(b => b.Text == value).SendClicked();
        // Choosing a value hides the fragment again.
        Assert.False(fragment.IsVisible);
    }

    [Fact]
    public async Task Two_stems_are_picked_through_the_fragments_with_a_defect_and_its_class_from_the_database()
    {
        var app = new SurveyApp();
        await app.Start("""
            { "title": "Tiges", "questions": [ { "name": "tiges", "type": "commercial_stem", "required": true,
              "enabledFields": ["species", "diameter", "hauteur", "defaut", "sciage", "deroulage"], "options": { "species": ["ERS", "BOJ"] } } ] }
            """);
        // The picker fragments are found through app.Page, so the question is shown in the page
        // first.
        app.ShowQuestionInPage();
        var view = app.View<CommercialStemQuestion>();
        var fields = view.FindByName<Grid>("FieldsLayout");
        // The single Picker holds the defect list loaded from the database, which arrives
        // asynchronously. The helper waits for a given item count.
        Task DefectsListed(int count) => SurveyApp.Until(() => fields.Find<Picker>().Single().ItemsSource!.Count == count);
        void Pick<TFragment>(string field, string value) where TFragment : ValuePickerFragment => DeviceQuestionTests.Pick<TFragment>(app, fields, field, value);

        // 10 defects with no species or class chosen, 7 once ERS is picked.
        await DefectsListed(10);
        Pick<EssencePickerFragment>(AppResources.StemSpecies, "ERS");
        await DefectsListed(7);
        Pick<DhpPickerFragment>(AppResources.StemDhp, "24");
        Pick<SciagePickerFragment>(AppResources.StemSciage, "30");
        Pick<DeroulagePickerFragment>(AppResources.StemDeroulage, "10");
        // The assertions below expect this text to be saved as a height of 12.
        fields.Find<Entry>().Single().Text = "12m"; // the height, a unit typed after it
        fields.Find<Picker>().Single().SelectedItem = "Carie du tronc";
        // Selecting the defect fills in its class M, which narrows the list to the ERS defects of
        // class M.
        await DefectsListed(3); // the defects of its class, M, filled in from the database

        // Adding a stem starts stem 2 with empty fields, so the defect list returns to all 10.
        view.FindByName<Button>("AddStemButton").SendClicked();
        Assert.Equal(string.Format(AppResources.StemNumber, 2), view.FindByName<Label>("StemLabel").Text);
        await DefectsListed(10);
        fields.Find<Picker>().Single().SelectedItem = "Carie du tronc";
        await DefectsListed(5); // no species yet: the defects of class M of every species
        Pick<EssencePickerFragment>(AppResources.StemSpecies, "BOJ");
        // BOJ with class M narrows the list to 2.
        await DefectsListed(2);
        Pick<DhpPickerFragment>(AppResources.StemDhp, "40");

        var stems = (List<CommercialStemEntry>)(await app.Finish("Tiges")).Questions[0].Result!;
        Assert.Equal(new[] { ("ERS", 24), ("BOJ", 40) }, stems.Select(s => (s.Species!, s.Diameter!.Value)));
        // Defect, class, sawing, peeling and height of the first stem, in that order.
        Assert.Equal(("Carie du tronc", "M", 30, 10, 12), (stems[0].Defaut, stems[0].Mscr, stems[0].Sciage, stems[0].Deroulage, stems[0].Hauteur));
        Assert.Equal(("Carie du tronc", "M"), (stems[1].Defaut, stems[1].Mscr));
    }

    /// <summary>The database's defects, its first answer late.</summary>
    private sealed class LateFirstAnswer(IIpsService ips) : IIpsService
    {
        /// <summary>
        /// Counts the GetDefautsAsync calls. Only the first one is held back.
        /// </summary>
        private int _asked;

        public async Task<IReadOnlyList<string>> GetDefautsAsync(string? essence = null, string? mscr = null)
        {
            // Interlocked gives each concurrent call its own number, so exactly one call sees 1
            // and waits 500 ms.
            if (Interlocked.Increment(ref _asked) == 1)
                await Task.Delay(500);
            return await ips.GetDefautsAsync(essence, mscr);
        }

        public Task<string?> GetMscrForDefautAsync(string defaut, string? essence = null) => ips.GetMscrForDefautAsync(defaut, essence);
    }

    [Fact]
    public async Task A_late_defect_list_does_not_replace_that_of_the_species_picked_since()
    {
        // Wraps the real database service in LateFirstAnswer, so the initial list with no species
        // answers after the ERS list.
        var app = new SurveyApp(s => s.AddSingleton<IIpsService>(new LateFirstAnswer(new IpsService(DirectoryConst.IpsDatabasePath, DirectoryConst.IPS_DATABASE_ASSET_NAME))));
        await app.Start("""
            { "title": "Tiges", "questions": [ { "name": "tiges", "type": "commercial_stem", "enabledFields": ["species", "defaut"], "options": { "species": ["ERS"] } } ] }
            """);
        app.ShowQuestionInPage();
        var fields = app.View<CommercialStemQuestion>().FindByName<Grid>("FieldsLayout");
        // ERS is picked while the slower first query is still pending.
        Pick<EssencePickerFragment>(app, fields, AppResources.StemSpecies, "ERS");

        await SurveyApp.Until(() => fields.Find<Picker>().Single().ItemsSource!.Count == 7);
        // Waiting past the 500 ms delay lets the stale 10-item answer arrive. The list must stay
        // at the 7 ERS defects.
        await Task.Delay(700); // the first query, with no species, has answered
        Assert.Equal(7, fields.Find<Picker>().Single().ItemsSource!.Count);
    }

    [Fact]
    public async Task A_refused_camera_permission_disables_the_camera_and_opens_the_app_settings()
    {
        // Only the camera is denied. Every other permission keeps its default status.
        Permissions.Statuses[typeof(Permissions.Camera)] = PermissionStatus.Denied;
        var app = new SurveyApp();
        await app.Start("""{ "title": "Refus", "questions": [ { "name": "photos", "type": "image" }, { "name": "code", "type": "barcode" } ] }""");

        var image = app.View<ImageQuestion>();
        Assert.False(image.FindByName<Button>("CameraBtn").IsEnabled);
        Assert.True(image.FindByName<Button>("FileBtn").IsEnabled);
        Assert.True(image.FindByName<Label>("CameraErrorLabel").IsVisible);
        // The permission button starts the Android app-details settings activity.
        image.FindByName<Button>("CameraPermissionButton").SendClicked();
        Assert.Equal(Android.Provider.Settings.ActionApplicationDetailsSettings, Assert.Single(AndroidApp.Context.StartedActivities).Action);

        app.Next();
        // With the camera denied, Scan does not open the scanner page.
        app.View<BarcodeQuestion>().FindByName<Button>("ButtonScan").SendClicked();
        Assert.Same(app.Page, app.Shell.CurrentPage);
    }
}
