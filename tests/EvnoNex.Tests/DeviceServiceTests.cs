/*
 * These tests call ImageService, LocationService, PermissionService and DeviceSettingsService
 * directly against the same device fakes as the screen tests. Generated JPEGs go in a folder
 * unique to each test instance. Results are checked on disk with SkiaSharp, and through the fakes'
 * recorded location, permission and activity state. Dispose restores every fake touched here,
 * including capture support and the list of activities that cannot be resolved.
 */
using EvnoNex.Resources.Constant;
using EvnoNex.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;
using AndroidApp = Android.App.Application;

namespace EvnoNex.Tests;

public class DeviceServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID folder for each test instance keeps the generated photos of different tests
    /// apart.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        MediaPicker.Default.Photo = null;
        MediaPicker.Default.IsCaptureSupported = true;
        Geolocation.Default.Location = Geolocation.Default.LastKnownLocation = null;
        Geolocation.Default.Failure = null;
        Permissions.Statuses.Clear();
        AndroidApp.Context.StartedActivities.Clear();
        AndroidApp.Context.MissingActivities.Clear();
    }

    /// <summary>A 40x20 JPEG, red on its left half and blue on its right, with an EXIF orientation tag.</summary>
    private string JpegWithOrientation(int orientation)
    {
        // The image is 40x20, with its left half red and its right half blue. The pixel checks
        // below tell whether it was rotated or mirrored.
        using var bitmap = new SKBitmap(40, 20);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Blue);
            canvas.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Red });
        }
        var jpeg = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        byte[] exif =
        {
            0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,   // APP1 segment, "Exif"
            (byte)'M', (byte)'M', 0, 0x2A, 0, 0, 0, 8, 0, 1,                           // TIFF header, IFD0 with one entry
            0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)orientation, 0, 0, 0, 0, 0, 0,      // Orientation (SHORT), no next IFD
        };
        var path = Path.Combine(_folder, "photo.jpg");
        // The segment is inserted right after the first two bytes of the encoded JPEG, ahead of
        // the encoder's own segments.
        File.WriteAllBytes(path, jpeg[..2].Concat(exif).Concat(jpeg[2..]).ToArray());
        return path;
    }

    [Fact]
    public async Task Camera_and_gallery_photos_are_compressed_into_the_cache_and_turned_upright()
    {
        var service = new ImageService();
        MediaPicker.Default.Photo = new FileResult(JpegWithOrientation(6));

        // The camera and the gallery return the same faked file, and both must give an upright
        // copy in the cache directory.
        foreach (var path in new[] { await service.TakePictureWithCamera(), await service.ChoosePictureByFileSelector() })
        {
            Assert.Equal(DirectoryConst.CacheDirectory, Path.GetDirectoryName(path));
            using var upright = SKBitmap.Decode(path);
            // Orientation 6 turns the 40x20 image into 20x40 with the red half on top. The pixels
            // at (10,5) and (10,35) check which colour ends up where.
            Assert.Equal((20, 40), (upright.Width, upright.Height));
            Assert.True(upright.GetPixel(10, 5).Red > 200 && upright.GetPixel(10, 5).Blue < 60);
            Assert.True(upright.GetPixel(10, 35).Blue > 200 && upright.GetPixel(10, 35).Red < 60);
        }
        // Each call writes its own cache file whose name contains photo, so two are found.
        Assert.Equal(2, Directory.GetFiles(DirectoryConst.CacheDirectory, "*photo*").Length);
        // Orientations 5 and 7 both mirror as they turn. Both give 20x40, with red on top for 5
        // and at the bottom for 7.
        foreach (var (orientation, redOnTop) in new[] { (5, true), (7, false) }) // turned and mirrored
        {
            MediaPicker.Default.Photo = new FileResult(JpegWithOrientation(orientation));
            using var upright = SKBitmap.Decode(await service.ChoosePictureByFileSelector());
            Assert.Equal((20, 40, redOnTop, redOnTop), (upright.Width, upright.Height, upright.GetPixel(10, 5).Red > 200, upright.GetPixel(10, 35).Blue > 200));
        }

        // No picked file, or a device without capture support, yields null rather than a path.
        MediaPicker.Default.Photo = null;
        Assert.Null(await service.ChoosePictureByFileSelector());
        MediaPicker.Default.IsCaptureSupported = false;
        Assert.Null(await service.TakePictureWithCamera());
    }

    [Fact]
    public async Task Images_move_from_the_cache_to_the_form_folder_and_are_deleted()
    {
        var service = new ImageService();
        string Cached(string name)
        {
            var path = Path.Combine(DirectoryConst.CacheDirectory, name);
            File.WriteAllBytes(path, new byte[] { 1 });
            return path;
        }

        var first = await service.MoveImageFromCacheToAppData(Cached("a.jpg"), "form-1");
        // A second file with the same name gets a numeric suffix instead of overwriting the first.
        var second = await service.MoveImageFromCacheToAppData(Cached("a.jpg"), "form-1");

        Assert.Equal(Path.Combine(DirectoryConst.AppDataDirectory, "Images", "form-1", "a.jpg"), first);
        Assert.Matches(@"a_\d+\.jpg$", second);
        // The move leaves no copy behind in the cache.
        Assert.False(File.Exists(Path.Combine(DirectoryConst.CacheDirectory, "a.jpg")));
        // A missing cache file yields null.
        Assert.Null(await service.MoveImageFromCacheToAppData(Path.Combine(DirectoryConst.CacheDirectory, "none.jpg"), "form-1"));

        service.DeleteImageFromAppData(first!);
        Cached("b.jpg");
        service.DeleteImageCache("b.jpg");
        Assert.False(File.Exists(first));
        Assert.False(File.Exists(Path.Combine(DirectoryConst.CacheDirectory, "b.jpg")));
    }

    [Fact]
    public async Task Location_comes_from_the_device_else_its_cache_else_the_default()
    {
        var service = new LocationService();

        // With no current location and no cache lookup, the service returns 0, 0 with altitude 0.
        var none = await service.GetCoordinates();
        Assert.Equal((0d, 0d, (double?)0), (none.Latitude, none.Longitude, none.Altitude));

        Geolocation.Default.LastKnownLocation = new Location(46.52, -72.01, 80);
        // The last known location is used only when TryWithCache is true. Otherwise the result
        // falls back to 0.
        Assert.Equal(46.52, (await service.GetCoordinates(TryWithCache: true)).Latitude);
        Assert.Equal(0, (await service.GetCoordinates()).Latitude);

        // A current location takes priority and keeps its altitude.
        Geolocation.Default.Location = new Location(46.81, -71.21, 52);
        var current = await service.GetCoordinates();
        Assert.Equal((46.81, -71.21, (double?)52), (current.Latitude, current.Longitude, current.Altitude));

        // A failure from the geolocation call reaches the caller instead of falling back.
        Geolocation.Default.Failure = new FeatureNotEnabledException("Location is off");
        await Assert.ThrowsAsync<FeatureNotEnabledException>(() => service.GetCoordinates());
    }

    [Fact]
    public async Task A_refused_permission_fails_its_request_and_the_whole_check()
    {
        var service = new PermissionService();
        // With no status set, every permission counts as granted.
        Assert.True(await service.CheckAndResquestPermissionsAsync());

        Permissions.Statuses[typeof(Permissions.Camera)] = PermissionStatus.Denied;

        // A denied camera fails the camera checks and the combined check, while location and file
        // checks still pass.
        Assert.False(await service.CheckCameraPermission());
        Assert.False(await service.CheckAndRequestCameraAsync());
        Assert.False(await service.CheckAndResquestPermissionsAsync());
        Assert.True(await service.CheckAndRequestLocationAsync());
        Assert.True(await service.CheckFilePermission());
    }

    [Fact]
    public async Task Device_settings_open_the_android_screens_and_fall_back_to_the_storage_root()
    {
        var service = new DeviceSettingsService();
        var started = AndroidApp.Context.StartedActivities;

        await service.OpenWifiSettings();
        await service.OpenApplicationSettings();
        await service.OpenLocalFiles();

        // Each call starts one activity, in call order, for the Wi-Fi screen, this app's details
        // screen and a file picker.
        Assert.Equal(new[] { "android.settings.WIFI_SETTINGS", "android.settings.APPLICATION_DETAILS_SETTINGS", "android.intent.action.GET_CONTENT" },
            started.Select(i => i.Action));
        // These activities are started from a context rather than an activity, which on Android
        // needs the NewTask flag.
        Assert.All(started, i => Assert.Equal(Android.Content.ActivityFlags.NewTask, i.Flags));
        Assert.Equal($"package:{AppInfo.PackageName}", started[1].Data!.ToString());
        // The picker accepts any MIME type and only openable documents.
        Assert.Equal(("*/*", "android.intent.category.OPENABLE"), (started[2].Type, Assert.Single(started[2].Categories)));

        // When no activity can handle GET_CONTENT, OpenLocalFiles falls back to a VIEW intent on
        // the primary external storage root.
        AndroidApp.Context.MissingActivities.Add("android.intent.action.GET_CONTENT");
        await service.OpenLocalFiles();
        Assert.Equal("android.intent.action.VIEW", started[3].Action);
        Assert.Equal("content://com.android.externalstorage.documents/root/primary", started[3].Data!.ToString());
    }
}
