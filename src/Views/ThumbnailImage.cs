/*
 * Fills a grid tile with its Item's thumbnail at the grid pixel size. Setting Item calls Reload,
 * which shows the GetCached result at once and awaits the shared provider's GetAsync only when
 * that result is null. While the tile is loaded, it listens for PathInvalidated and reloads when
 * its item's path matches, ignoring case. Unloading unsubscribes and cancels the pending load.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.Views;

/// <summary>A grid tile's picture: the memory cache first, then the (preheated) disk cache or a decode.</summary>
public sealed class ThumbnailImage : Image
{
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(MediaItem), typeof(ThumbnailImage),
        new PropertyMetadata(null, (d, _) => ((ThumbnailImage)d).Reload()));

    private CancellationTokenSource? _loadCts;

    public ThumbnailImage()
    {
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a tile that is loaded again from subscribing twice.
            ThumbnailProvider.Shared.PathInvalidated -= OnPathInvalidated;
            ThumbnailProvider.Shared.PathInvalidated += OnPathInvalidated;
        };
        Unloaded += (_, _) =>
        {
            ThumbnailProvider.Shared.PathInvalidated -= OnPathInvalidated;
            _loadCts?.Cancel();
        };
    }

    public MediaItem? Item
    {
        get => (MediaItem?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    private async void Reload()
    {
        _loadCts?.Cancel();
        _loadCts = null;
        var item = Item;
        Source = item is null ? null : ThumbnailProvider.Shared.GetCached(item, ThumbnailPreheater.GridPixelSize);
        if (item is null || Source is not null) return;

        var cts = _loadCts = new CancellationTokenSource();
        try
        {
            var image = await ThumbnailProvider.Shared.GetAsync(item, ThumbnailPreheater.GridPixelSize, cts.Token);
            // ReferenceEquals rejects an image that finishes after Item has been set to a
            // different item.
            if (!cts.IsCancellationRequested && ReferenceEquals(item, Item))
                Source = image;
        }
        catch
        {
            // Cancelled or unreadable: the tile stays empty.
        }
    }

    private void OnPathInvalidated(string path)
    {
        if (Item is { } item && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
            Dispatcher.BeginInvoke(Reload);
    }
}
