/*
 * Shows one DetailViewModel. Each time the DataContext changes, Show unhooks the previous model's
 * events, cancels any pending photo load, and clears both players and the image. It then hooks the
 * new model and either plays its video or starts an async photo load. PhotoChanged reloads the
 * photo for the model's current Item. Changes to IsPlayingLive start or stop the separate
 * LivePlayer from the start, and OnLiveEnded clears that flag. _photoCts is shared by every load,
 * so each new load cancels the one before it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;
using PhotoDriveViewer.ViewModels;

namespace PhotoDriveViewer.Views;

/// <summary>Loads the photo upright at size and plays videos and Live Photos for a <see cref="DetailViewModel"/>.</summary>
public partial class DetailView : UserControl
{
    private DetailViewModel? _viewModel;
    private CancellationTokenSource? _photoCts;

    public DetailView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Show(DataContext as DetailViewModel);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Focus();
        };
    }

    private void Show(DetailViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.PhotoChanged -= OnPhotoChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _photoCts?.Cancel();
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        LivePlayer.Stop();
        LivePlayer.Source = null;
        PhotoImage.Source = null;

        _viewModel = viewModel;
        if (viewModel is null) return;
        viewModel.PhotoChanged += OnPhotoChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        if (viewModel.Item.Kind == MediaKind.Video)
        {
            VideoPlayer.Source = new Uri(viewModel.Item.Path);
            VideoPlayer.Play();
        }
        else
        {
            LoadPhoto(viewModel.Item);
        }
    }

    private async void LoadPhoto(MediaItem item)
    {
        _photoCts?.Cancel();
        // The token is also kept in a local so that, after the await, this call tests its own
        // token even if _photoCts has since been replaced by a newer load.
        var cts = _photoCts = new CancellationTokenSource();
        try
        {
            var image = await DetailPhotoLoader.LoadAsync(item, cts.Token);
            // Drops a result that arrived after a newer load or Show cancelled this token, so a
            // stale photo never replaces the current one.
            if (!cts.IsCancellationRequested)
                PhotoImage.Source = image;
        }
        catch
        {
            // Cancelled, or the file can't be decoded: the view stays empty.
        }
    }

    private void OnPhotoChanged(object? sender, EventArgs e)
    {
        if (_viewModel is { } viewModel)
            LoadPhoto(viewModel.Item);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DetailViewModel.IsPlayingLive) || _viewModel is not { } viewModel) return;
        if (viewModel.IsPlayingLive && viewModel.Item.LiveVideoPath is { } video)
        {
            LivePlayer.Source = new Uri(video);
            LivePlayer.Position = TimeSpan.Zero;
            LivePlayer.Play();
        }
        else
        {
            LivePlayer.Stop();
        }
    }

    private void OnLiveEnded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) _viewModel.IsPlayingLive = false;
    }
}
