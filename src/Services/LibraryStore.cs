/*
 * Keeps the list of photo library folders, stores it as indented JSON at a fixed app path, and
 * tracks which libraries' folders are currently missing. The constructor loads the saved list,
 * then computes availability, then starts a volume-change watcher that re-runs that check on the
 * UI dispatcher. Each call that changes the list or a library's fields rewrites the whole list to
 * disk. Failures in loading, saving, watching and teardown are swallowed. A library counts as
 * available unless the last refresh put its id in the unavailable set.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoDriveViewer.Services;

public sealed partial class LibraryStore : ObservableObject, IDisposable
{
    private readonly string _storePath;
    /// <summary>
    /// Ids whose folder was missing at the last refresh. A library added after that refresh is
    /// absent from the set, so it counts as available.
    /// </summary>
    private readonly HashSet<Guid> _unavailableIds = new();
    private ManagementEventWatcher? _volumeWatcher;

    public ObservableCollection<PhotoLibrary> Libraries { get; } = new();

    /// <summary>
    /// Set by BeginAddLibrary when the user picks a folder; nothing in this class reads it back.
    /// </summary>
    [ObservableProperty]
    private string? _pendingFolderPath;

    public event EventHandler? AvailabilityChanged;

    public LibraryStore()
    {
        // The root folder must exist before the store path is used, and availability is computed
        // only after loading so it covers every loaded library.
        AppPaths.EnsureRoot();
        _storePath = AppPaths.LibrariesJson;
        LoadFromDisk();
        RefreshAvailability();
        ObserveVolumeChanges();
    }

    public bool IsAvailable(PhotoLibrary library) => !_unavailableIds.Contains(library.Id);

    public PhotoLibrary? Library(Guid? id)
    {
        if (id == null) return null;
        return Libraries.FirstOrDefault(l => l.Id == id.Value);
    }

    /// <summary>
    /// Directory path to scan, or null when this library's volume is gone (e.g. unplugged drive).
    /// Do not fuzzy-match another path by drive letter — that can accidentally pick D:\Search for a missing F: drive.
    /// </summary>
    public string? ResolvedPath(PhotoLibrary library)
    {
        // Availability is purely whether this exact stored path exists now.
        if (string.IsNullOrWhiteSpace(library.FolderPath)) return null;
        if (!Directory.Exists(library.FolderPath)) return null;
        return library.FolderPath;
    }

    public void BeginAddLibrary()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Text("library.panel.message"),
            Multiselect = false
        };
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            PendingFolderPath = dialog.FolderName;
    }

    public PhotoLibrary? AddLibrary(string folderPath, string name)
    {
        if (!Directory.Exists(folderPath)) return null;

        return AddOrGetLibrary(folderPath, name);
    }

    public PhotoLibrary? AddOrGetLibrary(string folderPath, string name)
    {
        if (!Directory.Exists(folderPath)) return null;

        // Duplicates are found by comparing full paths case-insensitively, so "D:\Photos" and
        // "d:\PHOTOS" return the same library.
        var full = Path.GetFullPath(folderPath);
        var existing = Libraries.FirstOrDefault(l =>
            !string.IsNullOrWhiteSpace(l.FolderPath) &&
            string.Equals(Path.GetFullPath(l.FolderPath), full, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // The match was just confirmed to exist, so it is marked available without a full
            // refresh, and it is returned without saving because the list is unchanged.
            _unavailableIds.Remove(existing.Id);
            return existing;
        }

        var library = new PhotoLibrary
        {
            Name = name.Trim(),
            FolderPath = full,
            IsExternalVolume = IsExternalPath(folderPath),
            DateAdded = DateTime.Now
        };
        Libraries.Add(library);
        _unavailableIds.Remove(library.Id);
        SaveToDisk();
        return library;
    }

    public void Rename(Guid id, string name)
    {
        var library = Library(id);
        if (library == null) return;

        library.Name = name.Trim();
        SaveToDisk();
        // Raises a change on the Libraries property so bindings to the list re-read it after an
        // item's name changes.
        OnPropertyChanged(nameof(Libraries));
    }

    public void SetJunkClassificationCompleted(Guid id, bool completed)
    {
        var library = Library(id);
        if (library == null) return;
        // Skips the disk write when the flag already has the requested value.
        if (library.JunkClassificationCompleted == completed) return;

        library.JunkClassificationCompleted = completed;
        SaveToDisk();
    }

    public void Remove(Guid id)
    {
        var library = Library(id);
        if (library == null) return;

        Libraries.Remove(library);
        _unavailableIds.Remove(id);
        SaveToDisk();
        // Cleanup happens after the list is saved: the cached session and the per-library data for
        // this id are dropped.
        LibrarySessionCache.Remove(id);
        AppPaths.DeleteLibraryData(id);
    }

    public bool MoveLibrary(Guid sourceId, Guid targetId, bool insertBefore)
    {
        if (sourceId == targetId) return false;

        var sourceIndex = IndexOf(sourceId);
        var targetIndex = IndexOf(targetId);
        if (sourceIndex < 0 || targetIndex < 0) return false;

        // Removing the source shifts later items left by one, hence the decrement. With [A,B,C],
        // moving A before C gives 2, then 1, which yields [B,A,C]. Moving B before C gives 2, then
        // 1, which equals the source index, so nothing moves and the call returns false.
        var insertIndex = insertBefore ? targetIndex : targetIndex + 1;
        if (sourceIndex < insertIndex) insertIndex--;
        if (insertIndex == sourceIndex) return false;

        Libraries.Move(sourceIndex, insertIndex);
        SaveToDisk();
        return true;
    }

    private int IndexOf(Guid id)
    {
        for (var i = 0; i < Libraries.Count; i++)
        {
            if (Libraries[i].Id == id) return i;
        }

        return -1;
    }

    public void RevealInExplorer(PhotoLibrary library)
    {
        var path = ResolvedPath(library);
        if (path == null) return;

        // The path is quoted so a folder name with spaces reaches Explorer as one argument.
        Process.Start("explorer.exe", $"\"{path}\"");
    }

    public void RefreshAvailability()
    {
        // A snapshot of the old set lets the events fire only when the set of missing ids actually
        // differs.
        var before = new HashSet<Guid>(_unavailableIds);
        _unavailableIds.Clear();
        foreach (var library in Libraries)
        {
            if (ResolvedPath(library) == null)
                _unavailableIds.Add(library.Id);
        }

        if (before.SetEquals(_unavailableIds)) return;
        OnPropertyChanged(nameof(Libraries));
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ObserveVolumeChanges()
    {
        try
        {
            var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
            _volumeWatcher = new ManagementEventWatcher(query);
            _volumeWatcher.EventArrived += (_, _) =>
                System.Windows.Application.Current?.Dispatcher.Invoke(RefreshAvailability);
            _volumeWatcher.Start();
        }
        catch
        {
            // Standard users may not have permission to watch volume changes.
        }
    }

    private static bool IsExternalPath(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return false;
            var drive = new DriveInfo(root);
            // Only removable and network drives count as external. Fixed and other drive types,
            // and any path whose root cannot be read, return false.
            return drive.DriveType is DriveType.Removable or DriveType.Network;
        }
        catch
        {
            return false;
        }
    }

    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_storePath)) return;

            var json = File.ReadAllText(_storePath);
            var list = JsonSerializer.Deserialize<List<PhotoLibrary>>(json);
            if (list == null) return;

            // Loaded entries are appended as stored, without deduplication or an existence check.
            foreach (var library in list)
                Libraries.Add(library);
        }
        catch
        {
            // Ignore corrupt store; user can re-add libraries.
        }
    }

    private void SaveToDisk()
    {
        try
        {
            // The whole list is written in collection order, which is how a MoveLibrary reorder is
            // saved.
            var json = JsonSerializer.Serialize(Libraries.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_storePath, json);
        }
        catch
        {
            // Non-critical: persistence can be retried on next change.
        }
    }

    public void Dispose()
    {
        try
        {
            // The watcher is stopped before it is disposed.
            _volumeWatcher?.Stop();
            _volumeWatcher?.Dispose();
        }
        catch
        {
            // Ignore teardown failures.
        }
    }
}
