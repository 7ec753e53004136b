/*
 * Checks library names and cleans typed input. ValidateMessage returns a localized error for the
 * first broken rule, or null when the trimmed name passes. The rules are checked in order: empty,
 * longer than 20, a dot name, then forbidden or control characters.
 */
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.Services;

/// <summary>资源库名称校验（空白、长度、保留名 + 路径非法字符）。</summary>
public static class LibraryNameValidator
{
    public const int MaxLength = 20;

    private static readonly char[] Forbidden = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    public static string? ValidateMessage(string raw)
    {
        var name = raw.Trim();
        if (name.Length == 0)
            return Loc.Text("library.name.empty");
        if (name.Length > MaxLength)
            return Loc.Format("library.name.too_long", MaxLength);
        if (name == "." || name == "..")
            return Loc.Text("library.name.reserved");
        if (name.IndexOfAny(Forbidden) >= 0 || name.Any(char.IsControl))
            return Loc.Text("library.name.forbidden");
        return null;
    }

    public static string SanitizedInput(string raw)
    {
        // Unlike ValidateMessage, this does not trim, so leading spaces count toward the
        // 20-character cut. For example, "a/b" becomes "ab".
        var chars = raw.Where(ch => !Forbidden.Contains(ch) && !char.IsControl(ch)).ToArray();
        var s = new string(chars);
        return s.Length <= MaxLength ? s : s[..MaxLength];
    }

    public static string? TrimmedValidName(string raw)
    {
        var name = raw.Trim();
        return ValidateMessage(name) is null ? name : null;
    }
}
