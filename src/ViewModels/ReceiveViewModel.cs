/*
 * Runs one receive from the phone, from choosing a destination to the result. Start fixes the
 * folder, creates the pairing code, opens a listener and tries to advertise its port. Each
 * accepted stream runs a ReceiveSession, whose events are posted to the captured UI context and
 * applied to the bindable state and Phase; when that session returns, the listener and advertiser
 * are disposed. A finished transfer registers the destination folder as a library. Cancel passes
 * that library, or null, to the close callback, while Dispose only stops listening.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.P2P.Backup;
using PhotoDriveViewer.P2P.Protocol;
using PhotoDriveViewer.P2P.Receive;
using PhotoDriveViewer.P2P.Transport;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.ViewModels;

/// <summary>
/// Receiving photos from the phone app: choose where they go, wait for the phone with the pairing
/// code on screen, then follow the transfer to its summary. The received folder becomes a library.
/// </summary>
public sealed partial class ReceiveViewModel : ObservableObject, IDisposable
{
    private readonly LibraryStore _store;
    private readonly Action<PhotoLibrary?> _close;
    /// <summary>
    /// Builds the advertiser for the listener's port, and the handle it returns is disposed to stop
    /// advertising.
    /// </summary>
    private readonly Func<DeviceInfoDto, int, IDisposable> _advertise;
    private readonly IPAddress _listenAddress;
    /// <summary>
    /// Captured on the thread that constructs the view model. When it is null, events are applied
    /// on whichever thread raises them.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly TransferEtaEstimator _eta = new();
    private CancellationTokenSource? _cts;
    private ReceiveListener? _listener;
    private IDisposable? _advertiser;
    /// <summary>
    /// Set only when a transfer finishes, and handed to the close callback.
    /// </summary>
    private PhotoLibrary? _receivedLibrary;

    /// <param name="close">Called when the view closes, with the library that received photos, if any.</param>
    /// <param name="advertise">Starts the DNS-SD advertiser for a port; a test passes one that does nothing.</param>
    /// <param name="listenAddress">Where to listen; every interface unless a test says loopback.</param>
    public ReceiveViewModel(
        LibraryStore store,
        Action<PhotoLibrary?> close,
        Func<DeviceInfoDto, int, IDisposable>? advertise = null,
        IPAddress? listenAddress = null)
    {
        _store = store;
        _close = close;
        _advertise = advertise ?? ((device, port) => new ServiceAdvertiser(device, port));
        _listenAddress = listenAddress ?? IPAddress.Any;
    }

    public IEnumerable<PhotoLibrary> Libraries => _store.Libraries;

    [ObservableProperty]
    private ReceivePhase _phase = ReceivePhase.ChoosingDestination;

    [ObservableProperty]
    private string? _destinationFolder;

    [ObservableProperty]
    private string? _pairingCode;

    /// <summary>After a wrong code: how many tries are left before the code changes.</summary>
    [ObservableProperty]
    private string? _pairingNotice;

    [ObservableProperty]
    private string? _peerName;

    [ObservableProperty]
    private double _fractionCompleted;

    [ObservableProperty]
    private string? _currentFile;

    [ObservableProperty]
    private string? _countsText;

    [ObservableProperty]
    private string? _etaText;

    [ObservableProperty]
    private ReceiveSummary? _summary;

    [ObservableProperty]
    private string? _resultText;

    /// <summary>The port the phone connects to, once listening.</summary>
    [ObservableProperty]
    private int _port;

    /// <summary>Listening and the session; completes when receiving stops.</summary>
    public Task RunTask { get; private set; } = Task.CompletedTask;

    [RelayCommand]
    private void ChooseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.Text("receive.choose_folder"), Multiselect = false };
        // A cancelled dialog or a blank folder starts nothing, so the phase stays
        // ChoosingDestination.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            Start(dialog.FolderName);
    }

    [RelayCommand]
    private void ChooseLibrary(PhotoLibrary library)
    {
        // A library without a resolved path cannot receive, so choosing it does nothing.
        if (_store.ResolvedPath(library) is { } path)
            Start(path);
    }

    /// <summary>Starts listening and advertising for photos into <paramref name="folder"/>.</summary>
    public void Start(string folder)
    {
        // Only the first destination starts receiving. Later calls return, so a view has one
        // listener, code and folder.
        if (Phase != ReceivePhase.ChoosingDestination) return;

        DestinationFolder = folder;
        var device = LocalDevice();
        // The shown code comes from the verifier that the session uses to check the phone, which
        // can replace the code after wrong tries.
        var verifier = new PairingVerifier();
        PairingCode = verifier.Code.Value;
        _cts = new CancellationTokenSource();
        // Created before the advertiser, because the advertiser needs the listener's port.
        _listener = new ReceiveListener(_listenAddress);
        try
        {
            _advertiser = _advertise(device, _listener.Port);
        }
        catch
        {
            // Without multicast the phone can still be pointed at this PC by hand.
        }

        Port = _listener.Port;
        Phase = ReceivePhase.WaitingForPeer;
        var token = _cts.Token;
        // Each accepted stream gets a session that writes into the chosen folder. When the session
        // returns, listening stops.
        RunTask = _listener.RunAsync(async (stream, sessionToken) =>
        {
            var session = new ReceiveSession(stream, new BackupAssetSink(folder), verifier, device, SessionConfiguration.Default);
            // Session events may come from a non-UI thread, so they are posted to the captured
            // context before they touch bound properties.
            session.EventRaised += e => OnUi(() => Apply(e));
            // ConfigureAwait(false) lets StopListening run on a pool thread while Cancel may run
            // on the UI thread, which is why StopListening swaps its fields with Interlocked.
            await session.RunAsync(sessionToken).ConfigureAwait(false);
            StopListening();
        }, token);
    }

    [RelayCommand]
    private void Cancel()
    {
        // The library is null unless a transfer reached Finished.
        _cts?.Cancel();
        StopListening();
        _close(_receivedLibrary);
    }

    [RelayCommand]
    private void Close() => Cancel();

    private void Apply(ReceiveEvent e)
    {
        // Any event that carries a peer updates the shown name.
        if (e.Peer is { } peer) PeerName = peer.Name;
        switch (e.Kind)
        {
            case ReceiveEventKind.PairingRejected:
                PairingNotice = Loc.Format("receive.pairing.rejected", e.RemainingAttempts);
                break;
            case ReceiveEventKind.PairingCodeChanged:
                PairingCode = e.PairingCode?.Value;
                PairingNotice = Loc.Text("receive.pairing.code_changed");
                break;
            case ReceiveEventKind.PairingAccepted:
                PairingNotice = null;
                Phase = ReceivePhase.Negotiating;
                break;
            case ReceiveEventKind.ManifestNegotiated:
                // Reset when the manifest arrives, so the estimate starts from this transfer's
                // first progress.
                _eta.Reset();
                Summary = e.Summary;
                Phase = ReceivePhase.Transferring;
                ShowProgress(e.Progress);
                break;
            case ReceiveEventKind.FileStarted:
            case ReceiveEventKind.Progress:
            case ReceiveEventKind.FileStored:
            case ReceiveEventKind.FileRejected:
                ShowProgress(e.Progress);
                break;
            case ReceiveEventKind.Finished:
                Summary = e.Summary;
                // Missing summary counts are shown as zero.
                ResultText = Loc.Format("receive.finished",
                    e.Summary?.StoredFileCount ?? 0, e.Summary?.SkippedAssetCount ?? 0, e.Summary?.RejectedFileCount ?? 0);
                // Registered before the phase becomes Finished, so the library exists when Cancel
                // reports it.
                AddReceivedLibrary();
                Phase = ReceivePhase.Finished;
                break;
            case ReceiveEventKind.Failed:
                Summary = e.Summary;
                ResultText = e.Failure switch
                {
                    P2PFailureKind.Cancelled => Loc.Text("receive.failed.cancelled"),
                    P2PFailureKind.RemoteEnded => Loc.Format("receive.failed.remote", e.Message ?? ""),
                    _ => Loc.Format("receive.failed.generic", e.Message ?? "")
                };
                Phase = ReceivePhase.Failed;
                break;
        }
    }

    private void ShowProgress(TransferProgress? progress)
    {
        // Events without progress leave the shown values unchanged.
        if (progress is null) return;
        FractionCompleted = progress.FractionCompleted;
        CurrentFile = progress.CurrentFilename;
        CountsText = Loc.Format("receive.counts", progress.CompletedAssetCount, progress.TotalAssetCount);
        EtaText = _eta.Update(progress);
    }

    private void AddReceivedLibrary()
    {
        if (DestinationFolder is not { } folder) return;
        var folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A folder "D:\Phone\" gives the name "Phone". If sanitizing and validating leave no valid
        // name, the localized default name is used.
        var name = LibraryNameValidator.TrimmedValidName(LibraryNameValidator.SanitizedInput(folderName))
                   ?? Loc.Text("receive.library_name");
        _receivedLibrary = _store.AddOrGetLibrary(folder, name);
        // The cached items are dropped, so reopening the library loads the new files instead of
        // the items cached before the transfer.
        if (_receivedLibrary is not null)
            LibrarySessionCache.Remove(_receivedLibrary.Id);
    }

    private void StopListening()
    {
        // Exchange hands each object to exactly one caller, so a session's end racing with Cancel
        // or Dispose disposes each at most once.
        Interlocked.Exchange(ref _listener, null)?.Dispose();
        Interlocked.Exchange(ref _advertiser, null)?.Dispose();
    }

    private void OnUi(Action action)
    {
        // Without a captured context, the action runs inline on the thread that raised the event.
        if (_uiContext is null) action();
        else _uiContext.Post(_ => action(), null);
    }

    /// <summary>This PC as the phone sees it; the identifier is made once and kept.</summary>
    private static DeviceInfoDto LocalDevice()
    {
        // Kept under the app root, so the phone sees the same identifier on every run.
        var idPath = Path.Combine(AppPaths.Root, "device-id.txt");
        string identifier;
        try
        {
            identifier = File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : "";
            // A missing file or blank content creates a new GUID and saves it.
            if (identifier.Length == 0)
            {
                identifier = Guid.NewGuid().ToString();
                AppPaths.EnsureRoot();
                File.WriteAllText(idPath, identifier);
            }
        }
        catch
        {
            // If the file cannot be read or written, the machine name is used as the identifier,
            // and nothing is saved.
            identifier = Environment.MachineName;
        }

        return new DeviceInfoDto { Name = Environment.MachineName, Model = RuntimeInformation.OSDescription, Identifier = identifier };
    }

    public void Dispose()
    {
        // Like Cancel, but the close callback is not called.
        _cts?.Cancel();
        StopListening();
    }
}
