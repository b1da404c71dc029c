using System.Runtime.CompilerServices;

// Tests share the app data folder and the stand-ins' static device state: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoNex.Tests;

/// <summary>Points the app's data folder at a fresh temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new folder on each run keeps backups and images from earlier runs out.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evnonex-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// This runs before any test, so the variable is set before the app starts.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MAUI_APP_ROOT", Root);
    }
}
