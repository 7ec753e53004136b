/*
 * Keeps the chosen UI language in memory in Saved and in a text file under the local application
 * data folder. Load starts from following Windows and accepts only a file value that IsKnown
 * recognises. Save writes explicit choices and deletes the file for the follow-Windows choice, so
 * a missing file means follow Windows. File errors are swallowed in both.
 */
using System.IO;

namespace PhotoDriveViewer.Localization;

/// <summary>
/// Persisted UI language choice: "system" (follow Windows), or an explicit culture name.
/// </summary>
public static class LanguagePreference
{
    public const string FollowWindows = "system";
    public const string SimplifiedChinese = "zh-Hans";
    public const string TraditionalChinese = "zh-Hant";
    public const string English = "en";

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PhotoDriveViewer",
        "ui-language.txt");

    public static string Saved { get; private set; } = FollowWindows;

    public static void Load()
    {
        Saved = FollowWindows;
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }

            var line = File.ReadAllText(FilePath).Trim();
            // An explicit "system" in the file is skipped because Saved already holds it. Unknown
            // or empty text also leaves the default.
            if (IsKnown(line) && line != FollowWindows)
            {
                Saved = line;
            }
        }
        catch
        {
            Saved = FollowWindows;
        }
    }

    public static void Save(string id)
    {
        if (!IsKnown(id))
        {
            id = FollowWindows;
        }

        // Saved changes before the write, so the choice holds for this run even if writing the
        // file fails.
        Saved = id;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            if (id == FollowWindows)
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }

                return;
            }

            File.WriteAllText(FilePath, id);
        }
        catch
        {
            // best-effort
        }
    }

    public static bool IsKnown(string? id) =>
        id is FollowWindows or SimplifiedChinese or TraditionalChinese or English;
}
