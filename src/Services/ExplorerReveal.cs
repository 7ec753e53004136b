/*
 * Opens an Explorer window with one existing file selected. RevealFile resolves the full path and
 * first tries the shell route, where CreatePidl builds an item ID list and
 * SHOpenFolderAndSelectItems shows it. Only when that returns false does it start explorer.exe
 * with a /select argument. CreatePidl tries ILCreateFromPathW first and SHParseDisplayName second.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PhotoDriveViewer.Services;

/// <summary>在资源管理器中定位并选中单个文件。</summary>
public static class ExplorerReveal
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ILCreateFromPathW(string pszPath);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern void ILFree(IntPtr pidl);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHOpenFolderAndSelectItems(
        IntPtr pidlFolder,
        uint cidl,
        IntPtr apidl,
        uint dwFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(
        [MarshalAs(UnmanagedType.LPWStr)] string name,
        IntPtr bindingContext,
        out IntPtr pidl,
        uint sfgaoIn,
        out uint psfgaoOut);

    /// <summary>打开资源管理器并选中文件（优先 ILCreate + 备用 shell 解析）。</summary>
    public static void RevealFile(string path)
    {
        // Blank paths and paths that are not existing files, directories included, return without
        // doing anything.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        var full = Path.GetFullPath(path);
        if (TrySelectWithShell(full)) return;

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{full}\"",
            UseShellExecute = true
        });
    }

    private static bool TrySelectWithShell(string fullPath)
    {
        var pidl = IntPtr.Zero;
        try
        {
            pidl = CreatePidl(fullPath);
            if (pidl == IntPtr.Zero) return false;
            // With zero child items, the full ID list names the file itself, so its parent folder
            // opens with the file selected. Any non-negative HRESULT counts as success.
            var hr = SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0);
            return hr >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, and pidl stays zero when creation
            // failed, so ILFree only ever receives a list that was created.
            if (pidl != IntPtr.Zero) ILFree(pidl);
        }
    }

    private static IntPtr CreatePidl(string fullPath)
    {
        var pidl = ILCreateFromPathW(fullPath);
        if (pidl != IntPtr.Zero) return pidl;

        if (SHParseDisplayName(fullPath, IntPtr.Zero, out pidl, 0, out _) < 0)
            return IntPtr.Zero;
        return pidl;
    }
}
