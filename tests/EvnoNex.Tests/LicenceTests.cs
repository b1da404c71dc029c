/*
 * These tests cover LicenseService and LicenseSpringService. LicenseService reads package licences
 * from nuspec files through a fake HttpMessageHandler, and falls back to local entries when
 * lookups fail. It saves the list to a JSON cache that is reused while it is under a day old.
 * LicenseSpringService refuses every licence and keeps its device id in a data file. The cache
 * path is fixed and shared by the tests, and each test deletes it before starting.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;

namespace EvnoNex.Tests;

public class LicenceTests
{
    static readonly string CacheFile = Path.Combine(TestEnvironment.Root, "cache", "licenses", "licenses_cache.json");

    const string Nuspec = """
        <?xml version="1.0" encoding="utf-8"?>
        <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
          <metadata><id>CommunityToolkit.Mvvm</id><authors>Toolkit Authors</authors>
            <license type="expression">MIT</license><licenseUrl>https://licenses.nuget.org/MIT</licenseUrl>
            <copyright>(c) Toolkit</copyright></metadata>
        </package>
        """;

    const string ApacheNuspec = """
        <?xml version="1.0" encoding="utf-8"?>
        <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
          <metadata><id>MetadataExtractor</id><authors>Drew Noakes</authors><license type="expression">Apache-2.0</license>
            <repository type="git" url="https://example.org/metadata-extractor.git" commit="5e1f0c2" /></metadata>
        </package>
        """;

    /// <summary>
    /// Answers every request through the given function and records the requested URIs.
    /// </summary>
    internal sealed class Registry(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Requests may be sent concurrently, so the list is locked while adding.
            lock (Asked) Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request.RequestUri!));
        }
    }

    // The cache is written in the background; wait until it holds a whole list.
    static async Task<List<LicenseInfo>> SavedCache()
    {
        // Retries up to 200 times, 25 ms apart. A missing or partly written file fails to
        // deserialize, and the error is swallowed until the next try.
        for (var i = 0; i < 200; i++, await Task.Delay(25))
            try { return JsonSerializer.Deserialize<List<LicenseInfo>>(File.ReadAllText(CacheFile))!; } catch { }
        throw new TimeoutException("licence cache not written");
    }

    [Fact]
    public async Task Licences_come_from_the_nuspec_then_from_the_cache_for_a_day()
    {
        // Only these two package nuspecs are served. Every other package gets 404 and falls back
        // to a local entry.
        var registry = new Registry(uri => uri.AbsolutePath.EndsWith("/communitytoolkit.mvvm.nuspec")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Nuspec) }
            : uri.AbsolutePath.EndsWith("/metadataextractor.nuspec")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(ApacheNuspec) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        var service = new LicenseService(new HttpClient(registry));
        // Without a cache file, the first lookup goes to the registry.
        File.Delete(CacheFile);

        var mvvm = await service.GetLicenseByNameAsync("communitytoolkit.mvvm");

        Assert.Equal(("Toolkit Authors", "MIT License", "(c) Toolkit"), (mvvm!.Author, mvvm.LicenseType, mvvm.Copyright));
        Assert.Contains(registry.Asked, u => u.AbsolutePath == "/v3-flatcontainer/communitytoolkit.mvvm/8.4.0/communitytoolkit.mvvm.nuspec");
        Assert.Equal("Apache License 2.0", (await service.GetLicenseByNameAsync("MetadataExtractor"))!.LicenseType); // "commit" is no MIT
        Assert.Contains(await SavedCache(), l => l.Author == "Toolkit Authors");

        // This handler throws on any request, so a result can only come from the cache.
        var offline = new Registry(_ => throw new HttpRequestException("offline"));
        var cached = await new LicenseService(new HttpClient(offline)).GetAllLicensesAsync();
        Assert.Empty(offline.Asked);
        Assert.Equal("Toolkit Authors", cached.First(l => l.Name == "CommunityToolkit.Mvvm").Author);
        // The cached list comes back sorted by name.
        Assert.Equal(cached.Select(l => l.Name).Order(), cached.Select(l => l.Name));

        // At 25 hours old the cache is past its one-day limit, so the registry is asked again and
        // the cache is rewritten.
        File.SetLastWriteTime(CacheFile, DateTime.Now.AddHours(-25));
        await new LicenseService(new HttpClient(offline)).GetAllLicensesAsync();
        Assert.NotEmpty(offline.Asked);
        await SavedCache();
    }

    [Fact]
    public async Task Failed_lookups_fall_back_to_local_entries()
    {
        var offline = new Registry(_ => throw new HttpRequestException("offline"));
        var service = new LicenseService(new HttpClient(offline));
        File.Delete(CacheFile);

        var licences = (await service.GetAllLicensesAsync()).ToList();
        await SavedCache();

        // Fallback entries give versions with at most three parts, and known packages such as this
        // one get a named author and MIT.
        var microsoft = licences.Single(l => l.Name == "Microsoft.Extensions.Http"); // also a loaded assembly, of another version
        Assert.DoesNotContain(licences, l => l.Version.Split('.').Length > 3);
        Assert.Equal(("Microsoft", "MIT License"), (microsoft.Author, microsoft.LicenseType));
        var other = licences.First(l => l.Name == "SkiaSharp");
        // A package with no known fallback gets a generic author, a view-full-licence label and
        // its NuGet page as the URL.
        Assert.Equal(("Various", AppResources.ViewFullLicense), (other.Author, other.LicenseType));
        Assert.Equal("https://www.nuget.org/packages/SkiaSharp", other.LicenseUrl);
    }

    static LicenseSpringService Spring() =>
        new(new LicenseSpringSettings { ApiKey = "api", SharedKey = "shared", ProductCode = "vf" });

    [Fact]
    public async Task The_licence_server_refuses_every_licence()
    {
        var service = Spring();

        // The licence server refuses everything, so activation gives null, the check fails, the
        // licence counts as expired, and no number or last connection is known.
        Assert.Null(service.ActivateLicense("AAAA-BBBB-CCCC-DDDD"));
        Assert.False(await service.CheckLicense());
        Assert.True(service.IsLicenseExpired());
        Assert.Null(service.GetLicenseNumber());
        Assert.Null(service.GetLastConnection());
    }

    [Fact]
    public void Device_id_is_created_once_and_kept_and_gives_a_12_character_hardware_id()
    {
        var file = Path.Combine(TestEnvironment.Root, "data", "device_id");
        File.Delete(file);

        var id = Spring().GetFullDeviceId();

        // The first call creates a 64-character lowercase hex id and writes it to the device_id
        // file.
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, File.ReadAllText(file));
        var later = Spring();
        Assert.Equal(id, later.GetFullDeviceId());
        // A later instance reads the same id back. GetDeviceId is its last six characters.
        Assert.Equal(id[^6..], later.GetDeviceId());

        // The private GenerateHardwareId is reached through reflection. It gives 12 digits that
        // change when the stored id changes.
        var hardwareId = typeof(LicenseSpringService).GetMethod("GenerateHardwareId", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var hardware = (string)hardwareId.Invoke(later, null)!;
        Assert.Matches("^[0-9]{12}$", hardware);
        File.WriteAllText(file, "another-device");
        Assert.NotEqual(hardware, (string)hardwareId.Invoke(later, null)!);
        // An existing file's content is returned as is, even if it is not in the generated form.
        Assert.Equal("another-device", later.GetFullDeviceId());
    }
}
