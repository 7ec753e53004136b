using System.Runtime.CompilerServices;
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.Tests;

/// <summary>Points the app's data folder (LocalApplicationData on Linux) at a fresh temporary folder, in English.</summary>
internal static class TestEnvironment
{
    public static string DataHome { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        DataHome = NewTempFolder("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        LanguagePreference.Save(LanguagePreference.English);
        Loc.Initialize();
    }

    public static string NewTempFolder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "pdv-tests-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(path);
        return path;
    }
}
