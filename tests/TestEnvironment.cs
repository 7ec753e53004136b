using System.Runtime.CompilerServices;

namespace PhotoDriveViewer.Tests;

/// <summary>Points the app's data folder (LocalApplicationData on Linux) at a fresh temporary folder.</summary>
internal static class TestEnvironment
{
    public static string DataHome { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        DataHome = NewTempFolder("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static string NewTempFolder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "pdv-tests-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(path);
        return path;
    }
}
