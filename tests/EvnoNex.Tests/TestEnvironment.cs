using System.Runtime.CompilerServices;

namespace EvnoNex.Tests;

/// <summary>Points the app's data folder at a fresh temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evnonex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MAUI_APP_ROOT", Root);
    }
}
