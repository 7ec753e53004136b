using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.ViewModels;

/// <summary>
/// One photo, video or Live Photo opened from the grid: rotate, the info panel with the place name,
/// show in Explorer. The view loads and plays the media itself.
/// </summary>
public sealed partial class DetailViewModel : ObservableObject
{
    private readonly Guid _libraryId;
    private readonly Action _close;
    private CancellationTokenSource _infoCts = new();

    public DetailViewModel(MediaItem item, Guid libraryId, Action close)
    {
        Item = item;
        _libraryId = libraryId;
        _close = close;
    }

    public MediaItem Item { get; }

    public bool IsVideo => Item.Kind == MediaKind.Video;

    public bool CanRotate => PhotoFileRotator.CanRotate(Item);

    /// <summary>Raised after the file changed, so the view loads the photo again.</summary>
    public event EventHandler? PhotoChanged;

    [ObservableProperty]
    private bool _isInfoVisible;

    [ObservableProperty]
    private IReadOnlyList<MediaMetadata.Row> _infoRows = Array.Empty<MediaMetadata.Row>();

    /// <summary>A Live Photo's video playing over its photo.</summary>
    [ObservableProperty]
    private bool _isPlayingLive;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RotateCommand))]
    private bool _isRotating;

    [ObservableProperty]
    private string? _error;

    partial void OnIsInfoVisibleChanged(bool value)
    {
        if (value) _ = LoadInfoAsync();
    }

    /// <summary>Reads the info rows off the UI thread, then puts the place name in the location row.</summary>
    public async Task LoadInfoAsync()
    {
        _infoCts.Cancel();
        var cts = _infoCts = new CancellationTokenSource();
        var metadata = await Task.Run(() => MediaMetadataReader.Read(Item));
        if (cts.IsCancellationRequested) return;
        InfoRows = metadata.Rows;

        if (!MediaGps.TryParseLatLonPair(metadata.Gps, out var latitude, out var longitude)) return;
        try
        {
            if (await ReverseGeocoder.LookupAsync(latitude, longitude, cts.Token) is { } place && !cts.IsCancellationRequested)
            {
                metadata.Gps = place.Format();
                InfoRows = metadata.Rows;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool CanRotateNow() => CanRotate && !IsRotating;

    [RelayCommand(CanExecute = nameof(CanRotateNow))]
    private async Task RotateAsync()
    {
        IsRotating = true;
        Error = null;
        try
        {
            // Turns the file and refreshes the item's orientation, size and time.
            await PhotoFileRotator.RotateClockwise90Async(Item);
            using (var index = new MediaIndexStore(_libraryId))
                index.UpsertMany(new[] { Item });
            if (LibrarySessionCache.TryGet(_libraryId, out var cached))
            {
                LibrarySessionCache.Set(_libraryId, cached
                    .Select(i => string.Equals(i.Path, Item.Path, StringComparison.OrdinalIgnoreCase) ? Item : i)
                    .ToList());
            }

            ThumbnailProvider.Shared.InvalidatePath(Item.Path);
            PhotoChanged?.Invoke(this, EventArgs.Empty);
            if (IsInfoVisible) _ = LoadInfoAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsRotating = false;
        }
    }

    [RelayCommand]
    private void ShowInExplorer() => ExplorerReveal.RevealFile(Item.Path);

    [RelayCommand]
    private void ToggleLive() => IsPlayingLive = !IsPlayingLive;

    [RelayCommand]
    private void Close()
    {
        _infoCts.Cancel();
        _close();
    }
}
