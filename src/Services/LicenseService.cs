/*
 * Builds the list of third-party package licenses that the app shows, and keeps it in memory and
 * in a JSON file on disk for 24 hours. On a cache miss, package names and versions are gathered
 * from loaded assemblies, a fixed list and, on a development machine, the project files. Each
 * package's nuspec is then fetched from the NuGet flat-container API and parsed into a
 * LicenseInfo. Every step that can fail falls back to hard-coded package lists or generic license
 * entries, so callers always get a non-empty sorted list. The cache directory is chosen once per
 * instance, and the in-memory list is shared by all later calls on that instance.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.IO;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using EvnoNex.Resources.Localization;
using Microsoft.Maui.Storage;

namespace EvnoNex.Services
{
    /// <summary>
    /// The memory cache belongs to each instance, so a new instance starts by reading the disk file
    /// again.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Null until the first call loads the disk cache or builds a list. Nothing in this class
        /// clears it, so it outlives the 24-hour expiry of the disk file for the life of the
        /// instance.
        /// </summary>
        private List<LicenseInfo>? _cachedLicenses;
        /// <summary>
        /// Resolved once in the constructor. Load and save both combine it with the cache file
        /// name.
        /// </summary>
        private readonly string _cacheDirectory;
        /// <summary>
        /// Nuspec URLs are built as base/id/version/id.nuspec, with the id and version lower-cased.
        /// </summary>
        private readonly string _nugetApiUrl = "https://api.nuget.org/v3-flatcontainer";
        private readonly string _cacheFileName = "licenses_cache.json";

        /// <summary>
        /// Uses the caller's HttpClient for every nuspec request. The lookup in GetCacheDirectory
        /// runs here and may create folders.
        /// </summary>
        public LicenseService(HttpClient httpClient)
        {
            _httpClient = httpClient;
            _cacheDirectory = GetCacheDirectory();
        }

        /// <summary>
        /// Creates its own HttpClient and otherwise behaves like the injecting constructor.
        /// </summary>
        public LicenseService()
        {
            _httpClient = new HttpClient();
            _cacheDirectory = GetCacheDirectory();
        }

        /// <summary>
        /// Tries four locations in order: the MAUI cache folder plus "licenses",
        /// LocalApplicationData/EvnoNex/licenses, the system temp folder, and finally the working
        /// directory. An exception in any attempt moves silently on to the next one.
        /// </summary>
        private static string GetCacheDirectory()
        {
            try
            {
                // Verwende sichere App-Cache-Verzeichnis mit erweiterten Fallbacks
                var cacheDir = FileSystem.CacheDirectory;
                // The MAUI cache path is used only when its parent folder already exists.
                // Otherwise the AppData location is tried.
                if (!string.IsNullOrEmpty(cacheDir) && Directory.Exists(Path.GetDirectoryName(cacheDir)))
                {
                    var fullCacheDir = Path.Combine(cacheDir, "licenses");
                    Directory.CreateDirectory(fullCacheDir);
                    return fullCacheDir;
                }
            }
            catch (Exception)
            {
            }

            // Fallback 1: Versuche App-Data-Verzeichnis
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(appData))
                {
                    var appDir = Path.Combine(appData, "EvnoNex", "licenses");
                    Directory.CreateDirectory(appDir);
                    return appDir;
                }
            }
            catch (Exception)
            {
            }

            // Fallback 2: Temporäres Verzeichnis des Systems
            try
            {
                var tempDir = Path.Combine(Path.GetTempPath(), "EvnoNex_licenses");
                Directory.CreateDirectory(tempDir);
                return tempDir;
            }
            catch (Exception)
            {
            }

            // Kompletter Fallback: Verwende das aktuelle Verzeichnis (für Tests oder wenn alles andere fehlschlägt)
            return Path.Combine(Directory.GetCurrentDirectory(), "licenses_cache");
        }

        /// <summary>
        /// Checks the memory cache first, then the disk cache, and only then discovers packages and
        /// queries NuGet one package at a time. A fresh build can therefore take up to ten seconds
        /// per package.
        /// </summary>
        public async Task<IEnumerable<LicenseInfo>> GetAllLicensesAsync()
        {
            try
            {
                if (_cachedLicenses != null)
                {
                    // The stored list stays in insertion order. Sorting by Name happens on every
                    // return instead.
                    return _cachedLicenses.OrderBy(l => l.Name);
                }

                var persistentCache = await LoadFromPersistentCacheAsync();
                // A cache file that deserializes to an empty list counts as a miss and leads to a
                // full rebuild.
                if (persistentCache != null && persistentCache.Any())
                {
                    _cachedLicenses = persistentCache;
                    return _cachedLicenses.OrderBy(l => l.Name);
                }

                var licenses = new List<LicenseInfo>();
                
                try
                {
                    var packages = await GetPackageReferencesAsync();
                    
                    // When discovery finds nothing, the four-entry minimal list is used, so NuGet
                    // is still queried for those packages.
                    if (!packages.Any())
                    {
                        packages = GetMinimalKnownPackages();
                    }
                    
                    foreach (var package in packages)
                    {
                        try
                        {
                            var licenseInfo = await GetLicenseInfoFromNuGetAsync(package.name, package.version);
                            // GetLicenseInfoFromNuGetAsync returns its own fallback entry on HTTP
                            // or parse failure, so a failed lookup still adds one entry for the
                            // package.
                            if (licenseInfo != null)
                            {
                                licenses.Add(licenseInfo);
                            }
                        }
                        catch (Exception)
                        {
                            var fallbackInfo = GetFallbackLicenseInfo(package.name, package.version);
                            licenses.Add(fallbackInfo);
                        }
                    }
                }
                catch (Exception)
                {
                    // Reached only when discovery or the loop itself throws. The minimal packages
                    // are then added with generic entries and NuGet is not queried.
                    var knownPackages = GetMinimalKnownPackages();

                    foreach (var package in knownPackages)
                    {
                        var fallbackInfo = GetFallbackLicenseInfo(package.name, package.version);
                        licenses.Add(fallbackInfo);
                    }
                }

                // The emergency list is the last resort and guarantees at least two entries.
                if (!licenses.Any())
                {
                    licenses = GetEmergencyFallbackLicenses();
                }

                // The list is kept in memory before the disk write starts, so later calls on this
                // instance never wait for the file.
                _cachedLicenses = licenses;

                // The save runs in the background and is not awaited, and any error is swallowed.
                // If it fails, the next new instance rebuilds from scratch.
                _ = Task.Run(async () =>
                {
                    try 
                    { 
                        await SaveToPersistentCacheAsync(licenses); 
                    } 
                    catch 
                    { 
                    }
                });

                return licenses.OrderBy(l => l.Name);
            }
            catch (Exception)
            {
                // On an unexpected failure the emergency list is returned but not stored in
                // _cachedLicenses, so the next call tries the full path again.
                return GetEmergencyFallbackLicenses().OrderBy(l => l.Name);
            }
        }

        /// <summary>
        /// Two fixed entries with hard-coded license data, used when every other source has failed.
        /// </summary>
        private static List<LicenseInfo> GetEmergencyFallbackLicenses()
        {
            return new List<LicenseInfo>
            {
                new()
                {
                    Name = "Microsoft.Maui.Controls",
                    Version = "9.0.100",
                    LicenseType = "MIT License",
                    LicenseUrl = "https://opensource.org/licenses/MIT",
                    Author = "Microsoft",
                    Copyright = "Copyright (c) Microsoft Corporation"
                },
                new()
                {
                    Name = "CommunityToolkit.Maui",
                    Version = "12.2.0",
                    LicenseType = "MIT License",
                    LicenseUrl = "https://opensource.org/licenses/MIT",
                    Author = ".NET Foundation",
                    Copyright = "Copyright (c) Microsoft Corporation and Contributors"
                }
            };
        }

        /// <summary>
        /// Loads or builds the full list if needed, then returns the first case-insensitive name
        /// match, or null. For example, "communitytoolkit.maui" matches "CommunityToolkit.Maui".
        /// </summary>
        public async Task<LicenseInfo?> GetLicenseByNameAsync(string packageName)
        {
            var allLicenses = await GetAllLicensesAsync();
            return allLicenses.FirstOrDefault(l => l.Name.Equals(packageName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sources are appended in the order assemblies, known list, project files. The final
        /// GroupBy keeps each package's last entry, so this order decides which version wins.
        /// </summary>
        private async Task<List<(string name, string version)>> GetPackageReferencesAsync()
        {
            var packages = new List<(string name, string version)>();

            try
            {
                var assemblyPackages = GetPackagesFromLoadedAssemblies();
                packages.AddRange(assemblyPackages);

                // Example: a loaded assembly gives ("CommunityToolkit.Maui", "12.1.0") and the
                // known list adds ("CommunityToolkit.Maui", "12.2.0"). The group then keeps 12.2.0
                // unless a project file lists the package again.
                var knownPackages = GetKnownNuGetPackages();
                packages.AddRange(knownPackages);

                // Project files are read only when a debugger is attached, the environment
                // variable says Development, or the base path contains "bin". Any failure while
                // reading them is ignored.
                if (IsRunningInDevelopmentEnvironment())
                {
                    try
                    {
                        var projectPackages = await TryGetPackagesFromProjectFilesAsync();
                        packages.AddRange(projectPackages);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                // Notfall-Fallback bei schweren Fehlern
                packages.AddRange(GetMinimalKnownPackages());
            }

            // Entfernt die Duplikate: one entry per package, the version of the known list or the project file before the assembly's
            return packages.GroupBy(package => package.name, StringComparer.OrdinalIgnoreCase).Select(group => group.Last()).ToList();
        }

        /// <summary>
        /// Three case-sensitive checks, any one of which is enough. For example, a base directory
        /// such as ".../bin/Debug/..." returns true through the substring test alone. An exception
        /// returns false.
        /// </summary>
        private static bool IsRunningInDevelopmentEnvironment()
        {
            try
            {
                var assemblyLocation = AppContext.BaseDirectory;
                return System.Diagnostics.Debugger.IsAttached ||
                       Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development" ||
                       assemblyLocation.Contains("bin");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the main project file and the unit-test project file if they exist. It returns an
        /// empty list when no project directory is found.
        /// </summary>
        private async Task<List<(string name, string version)>> TryGetPackagesFromProjectFilesAsync()
        {
            var packages = new List<(string name, string version)>();

            var assemblyLocation = AppContext.BaseDirectory;
            
            var projectDir = FindProjectDirectory(assemblyLocation);
            if (projectDir != null)
            {
                var mainProjectPath = Path.Combine(projectDir, "EvnoNex.csproj");
                if (File.Exists(mainProjectPath))
                {
                    var mainPackages = await ExtractPackagesFromProjectFileAsync(mainProjectPath);
                    packages.AddRange(mainPackages);
                }

                // The test project is expected in a sibling folder of the project directory. If
                // that directory has no parent, the path is built inside it instead.
                var testProjectPath = Path.Combine(
                    Directory.GetParent(projectDir)?.FullName ?? projectDir,
                    "EvnoNex_unit_tests",
                    "EvnoNex_unit_tests.csproj");
                if (File.Exists(testProjectPath))
                {
                    var testPackages = await ExtractPackagesFromProjectFileAsync(testProjectPath);
                    packages.AddRange(testPackages);
                }
            }

            return packages;
        }

        /// <summary>
        /// Fixed eleven-entry list, added on every discovery. Its versions override those read from
        /// assemblies, as described in GetPackageReferencesAsync.
        /// </summary>
        private static List<(string name, string version)> GetKnownNuGetPackages()
        {
            return new List<(string name, string version)>
            {
                ("CameraMaui", "1.4.11"),
                ("CommunityToolkit.Maui", "12.2.0"),
                ("CommunityToolkit.Mvvm", "8.4.0"),
                ("LicenseSpring.NetSDK", "7.41.1"),
                ("MetadataExtractor", "2.8.1"),
                ("Microsoft.Extensions.Configuration.Json", "9.0.8"),
                ("Microsoft.Extensions.Http", "9.0.8"),
                ("Microsoft.Maui.Controls", "9.0.100"),
                ("Microsoft.Extensions.Logging.Debug", "9.0.8"),
                ("Newtonsoft.Json", "13.0.4"),
                ("SkiaSharp", "3.119.0")
            };
        }

        /// <summary>
        /// Four-entry list, used when discovery returns nothing or throws.
        /// </summary>
        private static List<(string name, string version)> GetMinimalKnownPackages()
        {
            return new List<(string name, string version)>
            {
                ("Microsoft.Maui.Controls", "9.0.100"),
                ("CommunityToolkit.Maui", "12.2.0"),
                ("CommunityToolkit.Mvvm", "8.4.0"),
                ("System.Text.Json", "9.0.0")
            };
        }

        /// <summary>
        /// Collects assemblies into a HashSet so that one seen both in the AppDomain and among the
        /// entry assembly's references is processed once. Each assembly that fails is skipped.
        /// </summary>
        private static List<(string name, string version)> GetPackagesFromLoadedAssemblies()
        {
            var packages = new List<(string name, string version)>();
            
            try
            {
                var allAssemblies = new HashSet<Assembly>();

                try
                {
                    var appDomainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    foreach (var assembly in appDomainAssemblies)
                    {
                        allAssemblies.Add(assembly);
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    var entryAssembly = Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        allAssemblies.Add(entryAssembly);

                        // Assembly.Load pulls referenced assemblies into the process even if
                        // nothing has used them yet. References that cannot be loaded are skipped.
                        var referencedAssemblies = entryAssembly.GetReferencedAssemblies();
                        foreach (var refAssemblyName in referencedAssemblies)
                        {
                            try
                            {
                                var refAssembly = Assembly.Load(refAssemblyName);
                                allAssemblies.Add(refAssembly);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Extrahiert alle Package-Informationen aus den gefundenen Assemblies
                foreach (var assembly in allAssemblies)
                {
                    try
                    {
                        var assemblyName = assembly.GetName();
                        var name = assemblyName.Name;
                        var ver = assemblyName.Version?.ToString(3) ?? "1.0.0";

                        if (!string.IsNullOrEmpty(name) && IsLikelyNuGetPackage(name))
                        {
                            packages.Add((name, ver));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Distinct removes only exact (name, version) duplicates. The same name with two
            // versions stays until the GroupBy in GetPackageReferencesAsync.
            return packages.Distinct().ToList();
        }

        /// <summary>
        /// Exclusions are tested first with a prefix match, then inclusions with a substring match,
        /// both ignoring case. For example, "System.Text.Json" is rejected by "System.", and
        /// "Microsoft.Extensions.Http" is accepted by "Microsoft.Extensions".
        /// </summary>
        private static bool IsLikelyNuGetPackage(string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName)) return false;

            var nugetPatterns = new[]
            {
                "CommunityToolkit",
                "Microsoft.Extensions",
                "Microsoft.Maui",
                "Microsoft.NET",
                "SkiaSharp",
                "MetadataExtractor",
                "CameraMaui",
                "Camera.MAUI",
                "Moq",
                "xunit",
                "FluentAssertions",
                "coverlet",
                "LicenseSpring"
            };

            var excludePatterns = new[]
            {
                "mscorlib",
                "System.",
                "Microsoft.CSharp",
                "Microsoft.VisualBasic",
                "EvnoNex",
                "Anonymously Hosted DynamicMethods Assembly"
            };

            if (excludePatterns.Any(pattern => assemblyName.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)))
                return false;

            return nugetPatterns.Any(pattern => assemblyName.Contains(pattern, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Walks up from the base directory until a folder holds a .csproj file, either directly or
        /// in an "EvnoNex" subfolder. It returns null once the root has been passed. When the base
        /// path ends with a separator, that directory itself is checked first.
        /// </summary>
        private static string? FindProjectDirectory(string assemblyLocation)
        {
            var directory = Path.GetDirectoryName(assemblyLocation);
            
            while (directory != null)
            {
                if (Directory.GetFiles(directory, "*.csproj").Any())
                {
                    return directory;
                }

                var projectSubDir = Path.Combine(directory, "EvnoNex");
                if (Directory.Exists(projectSubDir) && Directory.GetFiles(projectSubDir, "*.csproj").Any())
                {
                    return projectSubDir;
                }

                directory = Directory.GetParent(directory)?.FullName;
            }

            return null;
        }

        /// <summary>
        /// Reads PackageReference elements without an XML namespace, as found in SDK-style project
        /// files. References that have no Version attribute are skipped, and a read or parse error
        /// yields an empty list.
        /// </summary>
        private static async Task<List<(string name, string version)>> ExtractPackagesFromProjectFileAsync(string projectFilePath)
        {
            var packages = new List<(string name, string version)>();

            try
            {
                var content = await File.ReadAllTextAsync(projectFilePath);

                var document = System.Xml.Linq.XDocument.Parse(content);
                
                var packageReferences = document.Descendants("PackageReference");
                foreach (var reference in packageReferences)
                {
                    var include = reference.Attribute("Include")?.Value;
                    var version = reference.Attribute("Version")?.Value;

                    if (!string.IsNullOrEmpty(include) && !string.IsNullOrEmpty(version))
                    {
                        packages.Add((include, version));
                    }
                }
            }
            catch (Exception)
            {
            }

            return packages;
        }

        /// <summary>
        /// Every failure path ends in GetFallbackLicenseInfo, so this method does not return null
        /// in practice.
        /// </summary>
        private async Task<LicenseInfo?> GetLicenseInfoFromNuGetAsync(string packageName, string version)
        {
            try
            {
                // NuSpec-Datei eines Packages aus NuGet.org
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                
                // Example: Newtonsoft.Json 13.0.4 becomes
                // base/newtonsoft.json/13.0.4/newtonsoft.json.nuspec.
                var nuspecUrl = $"{_nugetApiUrl}/{packageName.ToLowerInvariant()}/{version.ToLowerInvariant()}/{packageName.ToLowerInvariant()}.nuspec";
                
                using var response = await _httpClient.GetAsync(nuspecUrl, cts.Token);
                
                // A non-success status, such as a version missing from the feed, falls through to
                // the fallback entry.
                if (response.IsSuccessStatusCode)
                {
                    var nuspecContent = await response.Content.ReadAsStringAsync(cts.Token);
                    return ParseNuSpecForLicenseInfo(nuspecContent, packageName, version);
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (HttpRequestException)
            {
            }
            catch (Exception)
            {
            }

            return GetFallbackLicenseInfo(packageName, version);
        }

        private static LicenseInfo? ParseNuSpecForLicenseInfo(string nuspecContent, string packageName, string version)
        {
            try
            {
                var document = System.Xml.Linq.XDocument.Parse(nuspecContent);
                // A document with no root throws here so that the generic entry below is returned.
                var ns = document.Root?.GetDefaultNamespace() ?? throw new Exception();

                var metadata = document.Descendants(ns + "metadata").FirstOrDefault();
                if (metadata != null)
                {
                    var id = metadata.Element(ns + "id")?.Value ?? packageName;
                    var authors = metadata.Element(ns + "authors")?.Value ?? "Unknown";
                    // The link is the licenseUrl element, else the url attribute of the license
                    // element, else the package's NuGet page. Since it is never null,
                    // DetermineLicenseType always has a link to inspect.
                    var licenseUrl = metadata.Element(ns + "licenseUrl")?.Value ??
                                   metadata.Element(ns + "license")?.Attribute("url")?.Value ??
                                   $"https://www.nuget.org/packages/{packageName}";
                    var copyright = metadata.Element(ns + "copyright")?.Value ?? "";

                    // Bestimmt den License-Typ anhand der URL und des Inhalts
                    var licenseType = DetermineLicenseType(licenseUrl, nuspecContent);

                    var licenseInfo = new LicenseInfo
                    {
                        Name = id,
                        Version = version,
                        LicenseType = licenseType,
                        LicenseUrl = licenseUrl,
                        Author = authors,
                        Copyright = copyright
                    };

                    if (id.Equals("LicenseSpring.NetSDK", StringComparison.OrdinalIgnoreCase))
                    {
                        licenseInfo.LicenseType = "Proprietary";
                        licenseInfo.LicenseUrl = "https://www.nuget.org/packages/LicenseSpring.NetSDK/7.41.1/license";
                        licenseInfo.Copyright = "Copyright © 2024 LicenseSpring";
                    }

                    return licenseInfo;
                }
            }
            catch (Exception)
            {
            }

            // Generic entry that uses the localized resource text as the license type.
            return new LicenseInfo
            {
                Name = packageName,
                Version = version,
                LicenseType = AppResources.ViewFullLicense,
                LicenseUrl = $"https://www.nuget.org/packages/{packageName}",
                Author = "Various",
                Copyright = ""
            };
        }

        /// <summary>
        /// Searches the lower-cased link plus the whole nuspec text, so words anywhere in the file
        /// count. The first matching rule wins.
        /// </summary>
        private static string DetermineLicenseType(string licenseUrl, string content)
        {
            if (string.IsNullOrEmpty(licenseUrl) && string.IsNullOrEmpty(content))
                return "Unknown";

            var combinedText = (licenseUrl + " " + content).ToLowerInvariant();

            // Word boundaries stop matches inside words. For example, "submit" does not count as
            // "mit".
            if (System.Text.RegularExpressions.Regex.IsMatch(combinedText, @"\bmit\b")) return "MIT License";
            // Requires both "apache" and "2.0" somewhere in the combined text, not necessarily
            // together.
            if (combinedText.Contains("apache") && combinedText.Contains("2.0")) return "Apache License 2.0";
            if (combinedText.Contains("bsd")) return "BSD License";
            // Tested before "gpl" because every "lgpl" text also contains "gpl" and would
            // otherwise be labelled GPL.
            if (combinedText.Contains("lgpl")) return "LGPL License";
            if (combinedText.Contains("gpl")) return "GPL License";
            if (combinedText.Contains("mozilla")) return "Mozilla Public License";

            return "See license URL";
        }

        /// <summary>
        /// Returns null for a missing, expired or unreadable file, and the caller then rebuilds the
        /// list.
        /// </summary>
        private async Task<List<LicenseInfo>?> LoadFromPersistentCacheAsync()
        {
            try
            {
                var cacheFilePath = Path.Combine(_cacheDirectory, _cacheFileName);
                if (!File.Exists(cacheFilePath))
                    return null;

                var fileInfo = new FileInfo(cacheFilePath);
                // Compares local times. For example, a file last written 25 hours ago is deleted
                // and treated as a miss.
                if (DateTime.Now - fileInfo.LastWriteTime > TimeSpan.FromHours(24))
                {
                    File.Delete(cacheFilePath);
                    return null;
                }

                var jsonContent = await File.ReadAllTextAsync(cacheFilePath);
                return JsonSerializer.Deserialize<List<LicenseInfo>>(jsonContent);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the file with indented JSON. Its write time becomes the start of the 24-hour
        /// validity, and errors are swallowed.
        /// </summary>
        private async Task SaveToPersistentCacheAsync(List<LicenseInfo> licenses)
        {
            try
            {
                var cacheFilePath = Path.Combine(_cacheDirectory, _cacheFileName);

                var jsonContent = JsonSerializer.Serialize(licenses, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                await File.WriteAllTextAsync(cacheFilePath, jsonContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used when NuGet cannot be queried. Only names with a Microsoft prefix get a concrete MIT
        /// entry. Example: "System.Text.Json" gets MIT, while "SkiaSharp" gets the localized
        /// placeholder text.
        /// </summary>
        private static LicenseInfo GetFallbackLicenseInfo(string packageName, string version)
        {
            var isMicrosoft = IsMicrosoftPackage(packageName);
            
            if (isMicrosoft)
            {
                return new LicenseInfo
                {
                    Name = packageName,
                    Version = version,
                    LicenseType = "MIT License",
                    LicenseUrl = "https://opensource.org/licenses/MIT",
                    Author = "Microsoft",
                    Copyright = "Copyright (c) Microsoft Corporation"
                };
            }

            return new LicenseInfo
            {
                Name = packageName,
                Version = version,
                LicenseType = AppResources.ViewFullLicense,
                LicenseUrl = $"https://www.nuget.org/packages/{packageName}",
                Author = "Various",
                Copyright = AppResources.ViewFullLicense
            };
        }

        /// <summary>
        /// Case-insensitive prefix check. For example, "microsoft.maui.controls" matches
        /// "Microsoft.".
        /// </summary>
        private static bool IsMicrosoftPackage(string packageName)
        {
            var microsoftPrefixes = new[]
            {
                "Microsoft.",
                "System.",
                "mscorlib"
            };

            return microsoftPrefixes.Any(prefix => 
                packageName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
