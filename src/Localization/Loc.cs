/*
 * Picks the UI language once at startup, either from a saved preference or from the Windows UI
 * culture chain. It then sets the process and current-thread cultures to match and loads a flat
 * key-to-text map from a JSON file, read from disk beside the app or from an embedded resource.
 * Text, Format and the date helpers read that map afterwards and return the key itself when it has
 * no entry, so lookups made before Initialize just echo their keys. LocExtension passes the same
 * lookup to XAML.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Markup;

namespace PhotoDriveViewer.Localization;

/// <summary>
/// 应用内界面文案（JSON 源为唯一 i18n 来源）：英文、简体中文、繁體中文。
/// </summary>
public static class Loc
{
    /// <summary>
    /// Starts empty with an ordinal comparer and is replaced as a whole at the end of Initialize,
    /// never edited in place.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _map =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static string LanguageId { get; private set; } = "en";

    public static CultureInfo Culture { get; private set; } =
        CultureInfo.GetCultureInfo("en");

    /// <summary>Accept-Language 形式的语言提示。</summary>
    public static string AcceptLanguage { get; private set; } = "en";

    public static bool IsChinese => LanguageId is "zh-Hans" or "zh-Hant";

    /// <summary>地名之间的分隔符：中文「、」，英文「 · 」。</summary>
    public static string PlaceSeparator => IsChinese ? "、" : " · ";

    public static void Initialize()
    {
        LanguagePreference.Load();
        // Any saved value other than FollowWindows is used as the id unchecked; an id that is not
        // one of the two Chinese ids gets the English culture and Accept-Language.
        LanguageId = LanguagePreference.Saved == LanguagePreference.FollowWindows
            ? ResolveLanguageId()
            : LanguagePreference.Saved;
        Culture = LanguageId switch
        {
            "zh-Hans" => CultureInfo.GetCultureInfo("zh-CN"),
            "zh-Hant" => CultureInfo.GetCultureInfo("zh-TW"),
            _ => CultureInfo.GetCultureInfo("en")
        };
        // English is weighted lowest (q=0.5), so servers that honour the header fall back to it
        // when no Chinese variant is available.
        AcceptLanguage = LanguageId switch
        {
            "zh-Hans" => "zh-CN,zh;q=0.9,en;q=0.5",
            "zh-Hant" => "zh-TW,zh-Hant,zh;q=0.9,en;q=0.5",
            _ => "en"
        };

        // The defaults cover threads whose culture is not set explicitly; the two lines after them
        // change the calling thread, which already has a culture.
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;

        var map = Load(LanguageId);
        // Load already falls back to the English file when the chosen file is missing or blank;
        // this second check covers a chosen file that fails to read or parse, or holds no entries.
        if (map.Count == 0 && LanguageId != "en")
        {
            map = Load("en");
        }

        _map = map;
    }

    public static string Text(string key) =>
        _map.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// If the pattern has more placeholders than args or malformed braces, string.Format throws and
    /// the raw pattern is returned, e.g. "{0} of {1}" with one argument comes back unchanged.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        var pattern = Text(key);
        try
        {
            return string.Format(Culture, pattern, args);
        }
        catch (FormatException)
        {
            return pattern;
        }
    }

    public static string FormatDateTime(DateTime value) =>
        value.ToString(Text("date.datetime"), Culture);

    public static string FormatDay(DateTime value) =>
        value.ToString(Text("date.day"), Culture);

    private static string ResolveLanguageId()
    {
        // Walks from the UI culture through its parents until the invariant culture. For example,
        // "zh-Hant-HK" is not in the list, but its parent "zh-Hant" is, giving zh-Hant. "zh-SG"
        // matches only the "zh" prefix and gives zh-Hans.
        for (var culture = CultureInfo.CurrentUICulture;
             culture is not null && !Equals(culture, CultureInfo.InvariantCulture);
             culture = culture.Parent)
        {
            var name = culture.Name;
            if (name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("zh-CHT", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-Hant";
            }

            if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-Hans";
            }
        }

        return "en";
    }

    /// <summary>
    /// Any read or parse error yields an empty map rather than an exception; the parsed entries are
    /// copied into an ordinal-keyed dictionary.
    /// </summary>
    private static Dictionary<string, string> Load(string id)
    {
        try
        {
            var json = ReadJson(id);
            if (string.IsNullOrWhiteSpace(json) && id != "en")
            {
                json = ReadJson("en");
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return parsed is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(parsed, StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// A file on disk under Localization takes precedence. After that comes the first resource
    /// whose name ends with ".Strings.&lt;id&gt;.json" in any case, then the fixed default resource
    /// name, and null if that resource does not exist.
    /// </summary>
    private static string? ReadJson(string id)
    {
        var fileName = $"Strings.{id}.json";
        var diskPath = Path.Combine(AppContext.BaseDirectory, "Localization", fileName);
        if (File.Exists(diskPath))
        {
            return File.ReadAllText(diskPath);
        }

        var assembly = typeof(Loc).Assembly;
        var wanted = ".Strings." + id + ".json";
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
            ?? "PhotoDriveViewer.Localization." + fileName;
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension() { }

    public LocExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// The text is looked up once, when XAML calls ProvideValue, so it reflects whatever map
    /// Initialize loaded by then.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Text(Key);
}
