/*
 * Drives the main window's libraries, loading and grid from LibraryStore events and the selected
 * sidebar destination. Every change to the library list or to a library's availability rebuilds
 * the sidebar rows. Choosing a destination either re-filters the items already loaded for that
 * library or cancels the current load and starts LoadLibraryAsync. The load shows the session
 * cache if there is one; otherwise it shows the index, scans or syncs the folder, reclassifies
 * junk when needed, then caches the items and preheats thumbnails. _loadedLibraryId, _loadCts and
 * _allItems are the shared load state, which StopLoading resets, and every UI update checks the
 * load's token. Show filters the items and builds the day sections, and _showVersion discards
 * results that a newer call has overtaken.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.ViewModels;

/// <summary>
/// The main window: the sidebar of libraries, the indexing of the open library and the day
/// timeline of its items. No WPF types here, so the library, scan and filter paths run anywhere.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>From this many items the timeline is built off the UI thread, with progress.</summary>
    private const int LargeListCount = 5000;

    /// <summary>
    /// Cancels the running LoadLibraryAsync. A new source is made for each load, and StopLoading
    /// cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// The library whose items are in _allItems. A destination of the same library re-filters these
    /// items instead of loading them again.
    /// </summary>
    private Guid? _loadedLibraryId;
    /// <summary>
    /// The loaded library's unfiltered items. Each Show call stores the list it is given here.
    /// </summary>
    private IReadOnlyList<MediaItem> _allItems = Array.Empty<MediaItem>();
    /// <summary>
    /// Incremented by every Show call. A Show whose await ends after a newer call has started sees
    /// a different number and drops its result.
    /// </summary>
    private int _showVersion;
    /// <summary>
    /// True while RefreshSidebar clears and refills the rows, so the null selection that the list
    /// reports during the rebuild is ignored.
    /// </summary>
    private bool _refreshingSidebar;

    public MainViewModel()
    {
        Store = new LibraryStore();
        Store.PropertyChanged += OnStorePropertyChanged;
        // Adding, removing or reordering a library, or a change in a library's availability,
        // rebuilds every row.
        Store.Libraries.CollectionChanged += (_, _) => RefreshSidebar();
        Store.AvailabilityChanged += (_, _) => RefreshSidebar();
        RefreshSidebar();
    }

    public LibraryStore Store { get; }

    public ObservableCollection<SidebarEntry> SidebarEntries { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarSelection))]
    private SidebarDestination? _selectedDestination;

    /// <summary>The sidebar list's selection: the list clears it while it is rebuilt, which must not close the library.</summary>
    public SidebarDestination? SidebarSelection
    {
        get => SelectedDestination;
        set
        {
            if (!_refreshingSidebar) SelectedDestination = value;
        }
    }

    /// <summary>The open library's load (index, scan, junk, thumbnails); completed when idle.</summary>
    public Task LoadTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    private IReadOnlyList<MediaItem> _items = Array.Empty<MediaItem>();

    [ObservableProperty]
    private IReadOnlyList<DaySection> _sections = Array.Empty<DaySection>();

    [ObservableProperty]
    private IReadOnlyList<TimelineMark> _marks = Array.Empty<TimelineMark>();

    /// <summary>Progress of the current step (done/total and phase), null when idle.</summary>
    [ObservableProperty]
    private string? _status;

    /// <summary>A message for the user: an offline library, a failed scan, a language change.</summary>
    [ObservableProperty]
    private string? _notice;

    /// <summary>True while a small library waits for its thumbnails before the grid shows.</summary>
    [ObservableProperty]
    private bool _isPreparingThumbnails;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Columns))]
    private GridZoomLevel _zoom = GridZoomLevel.Columns5;

    /// <summary>
    /// Columns5 and any other level give 5 columns.
    /// </summary>
    public int Columns => Zoom switch
    {
        GridZoomLevel.Columns8 => 8,
        GridZoomLevel.Columns3 => 3,
        _ => 5
    };

    /// <summary>The add/rename name box while it is open.</summary>
    [ObservableProperty]
    private LibraryNameEditor? _nameEditor;

    /// <summary>The receive-from-phone view while it is open.</summary>
    [ObservableProperty]
    private ReceiveViewModel? _receive;

    /// <summary>The detail view of the item double-clicked in the grid, while it is open.</summary>
    [ObservableProperty]
    private DetailViewModel? _detail;

    /// <summary>
    /// Photos and LivePhotos leave out junk, Videos does not check IsJunk, Junk keeps only junk,
    /// and any other filter, All included, keeps every non-junk item.
    /// </summary>
    public static IReadOnlyList<MediaItem> Filter(IEnumerable<MediaItem> items, MediaListFilter filter) =>
        items.Where(item => filter switch
        {
            MediaListFilter.Photos => item.Kind == MediaKind.Photo && !item.IsJunk,
            MediaListFilter.Videos => item.Kind == MediaKind.Video,
            MediaListFilter.LivePhotos => item.IsLivePhoto && !item.IsJunk,
            MediaListFilter.Junk => item.IsJunk,
            _ => !item.IsJunk
        }).ToList();

    // ---- Sidebar and libraries ----

    private void RefreshSidebar()
    {
        // Kept so that, after the rebuild, the code can check whether the selected library still
        // exists.
        var selected = SelectedDestination;
        // Blocks SidebarSelection's setter while the list is emptied and refilled, so the list's
        // brief null selection does not reach SelectedDestination and close the library.
        _refreshingSidebar = true;
        SidebarEntries.Clear();
        // Each library gets its own row, then one row per destination in a fixed order; the map
        // row appears only when the flag is on. With maps off, two libraries give 10 rows.
        foreach (var library in Store.Libraries)
        {
            // Read once per library and shared by all of its rows.
            var available = Store.IsAvailable(library);
            void Add(SidebarDestination destination, string label) => SidebarEntries.Add(new SidebarEntry
            {
                Library = library,
                Destination = destination,
                Label = label,
                IsAvailable = available
            });

            Add(SidebarDestination.Library(library.Id), library.Name);
            if (FeatureFlags.MapsEnabled)
                Add(SidebarDestination.Map(library.Id), Loc.Text("sidebar.map"));
            Add(SidebarDestination.Photos(library.Id), Loc.Text("sidebar.photos"));
            Add(SidebarDestination.Videos(library.Id), Loc.Text("sidebar.videos"));
            Add(SidebarDestination.LivePhotos(library.Id), Loc.Text("sidebar.live_photos"));
            Add(SidebarDestination.Junk(library.Id), Loc.Text("sidebar.junk"));
        }

        _refreshingSidebar = false;
        // If the selected library is gone, clearing the selection stops the load and empties the
        // grid. Otherwise the view is told to select the same destination in the rebuilt rows.
        if (selected is not null && Store.Library(selected.LibraryId) is null)
            SelectedDestination = null;
        else
            OnPropertyChanged(nameof(SidebarSelection));
    }

    private void OnStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryStore.Libraries))
        {
            RefreshSidebar();
        }
        else if (e.PropertyName == nameof(LibraryStore.PendingFolderPath) && Store.PendingFolderPath is { } folder)
        {
            // Trailing separators are trimmed first, because Path.GetFileName of "D:\Photos\" is
            // empty while that of "D:\Photos" is "Photos".
            var folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The name box starts with the folder name after SanitizedInput. Confirming adds the
            // library, closes the box and opens the new library when AddLibrary returns one.
            NameEditor = new LibraryNameEditor(
                LibraryNameValidator.SanitizedInput(folderName),
                name =>
                {
                    // When AddLibrary returns null, the box still closes but nothing is selected.
                    var library = Store.AddLibrary(folder, name);
                    CloseNameEditor();
                    if (library is not null)
                        SelectedDestination = SidebarDestination.Library(library.Id);
                },
                CloseNameEditor);
        }
    }

    private void CloseNameEditor()
    {
        NameEditor = null;
        // This raises PendingFolderPath again, and OnStorePropertyChanged ignores it because the
        // value is now null.
        Store.PendingFolderPath = null;
    }

    [RelayCommand]
    private void AddLibrary() => Store.BeginAddLibrary();

    /// <summary>
    /// Unlike adding, renaming leaves PendingFolderPath alone; confirming and cancelling both just
    /// close the box.
    /// </summary>
    [RelayCommand]
    private void BeginRename(PhotoLibrary library) =>
        NameEditor = new LibraryNameEditor(library.Name, name =>
        {
            Store.Rename(library.Id, name);
            NameEditor = null;
        }, () => NameEditor = null);

    [RelayCommand]
    private void RevealLibrary(PhotoLibrary library) => Store.RevealInExplorer(library);

    [RelayCommand]
    private void RemoveLibrary(PhotoLibrary library)
    {
        // If the library being removed is the open one, its load and thumbnail preheat are
        // cancelled before it leaves the store.
        if (_loadedLibraryId == library.Id)
            StopLoading();
        Store.Remove(library.Id);
    }

    public void MoveLibrary(Guid sourceId, Guid targetId, bool insertBefore) =>
        Store.MoveLibrary(sourceId, targetId, insertBefore);

    // ---- Grid ----

    [RelayCommand]
    private void SetZoom(GridZoomLevel level) => Zoom = level;

    [RelayCommand]
    private void OpenItem(MediaItem item)
    {
        // The detail view writes rotations into the loaded library's index, so nothing opens while
        // no library is loaded; its close callback only drops it.
        if (_loadedLibraryId is { } libraryId)
            Detail = new DetailViewModel(item, libraryId, () => Detail = null);
    }

    /// <summary>
    /// ??= keeps a single receive view. Its close callback disposes it and, if a library received
    /// photos, reopens that library so its items load fresh.
    /// </summary>
    [RelayCommand]
    private void ReceiveFromPhone() => Receive ??= new ReceiveViewModel(Store, library =>
    {
        Receive?.Dispose();
        Receive = null;
        if (library is not null)
            ReopenLibrary(library.Id);
    });

    /// <summary>Shows a library again from scratch, e.g. after photos arrived in it.</summary>
    private void ReopenLibrary(Guid libraryId)
    {
        // Clears _loadedLibraryId, so the destination handler takes the full load path instead of
        // re-filtering the old _allItems.
        StopLoading();
        var destination = SidebarDestination.Library(libraryId);
        // Assigning a value equal to the current one raises no change, so in that case the handler
        // is called directly.
        if (Equals(SelectedDestination, destination))
            OnSelectedDestinationChanged(destination);
        else
            SelectedDestination = destination;
    }

    [RelayCommand]
    private void SetLanguage(string id)
    {
        // The choice is only saved here, and the notice tells the user that it needs a restart.
        LanguagePreference.Save(id);
        Notice = Loc.Text("notice.language_restart");
    }

    // ---- Indexing ----

    partial void OnSelectedDestinationChanged(SidebarDestination? value)
    {
        if (value is null)
        {
            StopLoading();
            Show(Array.Empty<MediaItem>());
            return;
        }

        // Same library, different destination: only the loaded items are filtered again. A load
        // still running shows its later results under the new filter.
        if (_loadedLibraryId == value.LibraryId)
        {
            Show(_allItems);
            return;
        }

        // Switching libraries: the old load is cancelled, the new library's state is reset, an
        // empty grid is shown at once, and the new load starts.
        StopLoading();
        var library = Store.Library(value.LibraryId);
        // For an unknown library id, nothing stays loaded, because StopLoading has already cleared
        // _loadedLibraryId.
        if (library is null) return;

        // Set before the load starts, so returning to this library mid-load re-filters instead of
        // starting a second load.
        _loadedLibraryId = library.Id;
        _allItems = Array.Empty<MediaItem>();
        Notice = null;
        Show(_allItems);
        _loadCts = new CancellationTokenSource();
        // LoadLibraryAsync runs synchronously up to its first await, so on a session cache hit
        // Show is called before this assignment completes.
        LoadTask = LoadLibraryAsync(library, _loadCts.Token);
    }

    private void StopLoading()
    {
        // Cancels the preheater's work for the library being left, in addition to the load's
        // token.
        if (_loadedLibraryId is { } id)
            ThumbnailPreheater.Shared.Cancel(id);
        _loadCts?.Cancel();
        _loadCts = null;
        _loadedLibraryId = null;
        Status = null;
        IsPreparingThumbnails = false;
    }

    private async Task LoadLibraryAsync(PhotoLibrary library, CancellationToken token)
    {
        // Every display goes through this check, so a cancelled load throws instead of overwriting
        // the grid of the library that replaced it.
        void ShowCurrent(IReadOnlyList<MediaItem> items)
        {
            token.ThrowIfCancellationRequested();
            Show(items);
        }

        try
        {
            // Items cached earlier in the session are shown as they are, with no scan, junk pass
            // or thumbnail preheat.
            if (LibrarySessionCache.TryGet(library.Id, out var cached))
            {
                ShowCurrent(cached);
                return;
            }

            using var index = new MediaIndexStore(library.Id);
            var root = Store.ResolvedPath(library);
            // With no resolved path, the index's last contents are shown with the offline notice,
            // and no scan runs.
            if (root is null)
            {
                ShowCurrent(await Task.Run(index.LoadAll, token));
                Notice = Loc.Text("notice.library_offline");
                return;
            }

            var counted = new Progress<(int Done, int Total)>(p => ReportStep("status.scanning", p.Done, p.Total, token));
            IReadOnlyList<MediaItem> items;
            // An empty index takes the first-time path: a quick scan is shown at once, then
            // incomplete items have their metadata read, and the whole index is replaced.
            if (await Task.Run(index.Count, token) == 0)
            {
                items = await MediaScanner.ScanQuickAsync(root, counted, token);
                ShowCurrent(items);
                var reading = new Progress<(int Done, int Total)>(p => ReportStep("status.reading", p.Done, p.Total, token));
                items = await MediaScanner.EnrichIncompleteAsync(items, reading, token);
                await Task.Run(() => index.ReplaceAll(items), token);
            }
            else
            {
                // A filled index is shown first, then synced against the folder using the stored
                // entries. The result is upserted, and paths that are no longer present are passed
                // to DeleteMissing.
                ShowCurrent(await Task.Run(index.LoadAll, token));
                var existing = await Task.Run(index.LoadMap, token);
                // The sync reports a phase: "metadata" shows the reading status, and any other
                // phase shows the scanning status.
                var syncing = new Progress<(int Done, int Total, string Phase)>(p =>
                    ReportStep(p.Phase == "metadata" ? "status.reading" : "status.scanning", p.Done, p.Total, token));
                items = await MediaScanner.SyncAsync(root, existing, syncing, token);
                await Task.Run(() =>
                {
                    index.UpsertMany(items);
                    index.DeleteMissing(items.Select(i => i.Path).ToList());
                }, token);
            }

            ShowCurrent(items);

            // Classification runs if the library never completed it, or if any photo carries a
            // classifier version other than the current JunkPhotoClassifier.Version.
            if (!library.JunkClassificationCompleted ||
                items.Any(i => i.Kind == MediaKind.Photo && i.JunkClassifierVersion != JunkPhotoClassifier.Version))
            {
                var junk = new Progress<(int Done, int Total)>(p => ReportStep("status.junk", p.Done, p.Total, token));
                items = await MediaScanner.ClassifyJunkAsync(items, junk, token);
                await Task.Run(() => index.UpsertMany(items), token);
                // Marked complete only after the upsert, so a cancelled or failed pass runs again
                // on the next load.
                Store.SetJunkClassificationCompleted(library.Id, true);
                ShowCurrent(items);
            }

            // Cached only once the load gets this far, so a cancelled load leaves no cache and the
            // next open reads the index again.
            LibrarySessionCache.Set(library.Id, items);
            await PreheatThumbnailsAsync(library.Id, items, token);
            // After cancellation, StopLoading has already cleared the status, and a newer load may
            // own it.
            if (!token.IsCancellationRequested)
                Status = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // The filter lets exceptions thrown after cancellation propagate instead of being
            // reported. Other failures clear the progress and show their message.
            Status = null;
            Notice = Loc.Format("notice.index_failed", ex.Message);
        }
    }

    /// <summary>Best-effort: a small library waits for its thumbnails, a large one gets them behind the grid.</summary>
    private async Task PreheatThumbnailsAsync(Guid libraryId, IReadOnlyList<MediaItem> items, CancellationToken token)
    {
        // At or below BlockingItemLimit items, the load waits for the thumbnails and shows
        // progress; above it, the run is started and not awaited.
        var blocking = items.Count <= ThumbnailPreheater.BlockingItemLimit;
        try
        {
            // Only a small library waits for its thumbnails; a large one is not stat'ed here on the UI thread.
            if (blocking)
                ReportStep("status.thumbnails", ThumbnailPreheater.CountCached(items), items.Count, token);
            IsPreparingThumbnails = blocking;
            // Thumbnails that were already cached count as done. With 40 of 100 cached and the run
            // at 30 of 60, the status reads 70 of 100.
            var progress = new Progress<(int done, int total, int cachedAlready)>(p =>
                ReportStep("status.thumbnails", p.cachedAlready + p.done, p.cachedAlready + p.total, token));
            // A large library's run goes on behind the grid after the status is cleared, so it reports none.
            var run = ThumbnailPreheater.Shared.RunAsync(libraryId, items, ThumbnailPreheater.GridPixelSize, blocking ? progress : null, token);
            // The continuation reads a non-awaited run's exception, so its failure is observed
            // rather than left as an unobserved task exception.
            if (blocking)
                await run;
            else
                _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
        }
        catch
        {
            // Thumbnails then load tile by tile.
        }
        finally
        {
            // Left alone after cancellation, since StopLoading already reset it and a newer load
            // may have set it.
            if (!token.IsCancellationRequested)
                IsPreparingThumbnails = false;
        }
    }

    private void ReportStep(string key, int done, int total, CancellationToken token)
    {
        // Progress<T> callbacks are posted and can arrive after StopLoading cleared Status, so
        // reports from a cancelled load are dropped.
        if (!token.IsCancellationRequested)
            Status = Loc.Format(key, done, total);
    }

    /// <summary>
    /// async void, so callers never wait. If a 6000-item Show is building off the UI thread when a
    /// 100-item Show arrives, the second takes version 2 and displays at once, and the first stops
    /// at the version check.
    /// </summary>
    private async void Show(IReadOnlyList<MediaItem> items)
    {
        // Stored even if this call's display is later dropped, so re-filtering always starts from
        // the latest list.
        _allItems = items;
        var version = ++_showVersion;
        // With no selection, the All filter applies, which shows every non-junk item.
        var visible = Filter(items, SelectedDestination?.ListFilter ?? MediaListFilter.All);
        IReadOnlyList<DaySection> sections;
        if (visible.Count < LargeListCount)
        {
            sections = PhotoTimelineBuilder.Sections(visible);
        }
        else
        {
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                // Only the newest Show may write the timeline progress.
                if (version == _showVersion) Status = Loc.Format("status.timeline", p.Done, p.Total);
            });
            sections = await Task.Run(() => PhotoTimelineBuilder.Sections(visible, progress));
        }

        if (version != _showVersion) return;
        Items = visible;
        Sections = sections;
        Marks = PhotoTimelineBuilder.Marks(sections);
    }

    /// <summary>
    /// The store is disposed last, after the load that uses it has been cancelled.
    /// </summary>
    public void Dispose()
    {
        Receive?.Dispose();
        StopLoading();
        Store.Dispose();
    }
}
