/*
 * Runs whole receive sessions over loopback. FakePhone connects to the port ReceiveViewModel
 * listens on, pairs with the shown code, and sends a manifest and files. The tests then check the
 * phase, the summary, the files on disk, the backup index and the library added to the store.
 * StartReceiving clears the synchronization context and binds to loopback before Start. Each test
 * awaits RunTask, so the session has ended before its outcome is read. The AppData collection
 * applies because sessions add libraries to the shared LibraryStore.
 */
using System.Net;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.P2P.Backup;
using PhotoDriveViewer.P2P.Protocol;
using PhotoDriveViewer.Services;
using PhotoDriveViewer.ViewModels;

namespace PhotoDriveViewer.Tests;

/// <summary>Receiving from the phone over loopback, through the receive view model, listener, session and sink.</summary>
[Collection("AppData")]
public class ReceiveTests
{
    /// <summary>
    /// The optional list collects the library handed to the view model's close callback.
    /// </summary>
    private static ReceiveViewModel StartReceiving(LibraryStore store, string folder, List<PhotoLibrary?>? closed = null)
    {
        // Without a UI context the view model applies the session's events in order on its thread.
        SynchronizationContext.SetSynchronizationContext(null);
        // Never advertise on the network from a test.
        var vm = new ReceiveViewModel(store, library => closed?.Add(library), (_, _) => new MemoryStream(), IPAddress.Loopback);
        // Start opens the listener at once, so Port and PairingCode can be read as soon as this
        // method returns.
        vm.Start(folder);
        Assert.Equal(ReceivePhase.WaitingForPeer, vm.Phase);
        return vm;
    }

    [Fact]
    public async Task PhotosArriveCheckedInTheDeviceFolderAndBecomeALibrary()
    {
        var destination = TestEnvironment.NewTempFolder("Backups");
        var backupRoot = BackupFolderLayout.ResolveBackupRoot(destination, FakePhone.Device);
        // Recording old-1 beforehand makes the PC put it on the skip list, even though its file
        // was never written.
        using (var index = new BackupIndex(BackupFolderLayout.DatabasePath(backupRoot)))
            index.Record("old-1", "IMG_0000.JPG", 10, null, Path.Combine(backupRoot, "Photos", "IMG_0000.JPG"), false);

        var photo = new byte[3000];
        new Random(1).NextBytes(photo);
        // The video bytes follow a 0 to 255 pattern, so a byte-for-byte compare shows the two
        // chunks were joined in order.
        var video = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // The four assets are one already backed up, a plain photo, a live photo with two files,
        // and one that is sent with a wrong CRC.
        var assets = new[]
        {
            FakePhone.Asset("old-1", AssetKind.Photo, ("IMG_0000.JPG", 10)),
            FakePhone.Asset("p-1", AssetKind.Photo, ("IMG_0001.JPG", photo.Length)),
            FakePhone.Asset("live-1", AssetKind.LivePhoto, ("IMG_0002.JPG", photo.Length), ("IMG_0002.MOV", video.Length)),
            FakePhone.Asset("bad-1", AssetKind.Photo, ("IMG_0003.JPG", photo.Length)),
        };

        using var store = new LibraryStore();
        var closed = new List<PhotoLibrary?>();
        var vm = StartReceiving(store, destination, closed);
        using (var phone = await FakePhone.ConnectAsync(vm.Port))
        {
            await phone.SendAsync(new HelloMessage(new Hello { ProtocolVersion = P2PService.ProtocolVersion, Device = FakePhone.Device }));
            var hello = (await phone.ReceiveAsync<HelloAckMessage>()).Payload;
            // Before pairing the ack asks for pairing and names the PC by its machine name.
            Assert.True(hello.RequiresPairing);
            Assert.Equal(Environment.MachineName, hello.Device.Name);

            // A ping is answered even before pairing.
            await phone.SendAsync(new PingMessage());
            await phone.ReceiveAsync<PongMessage>();

            // The wrong code is the shown three-digit code plus one, with 999 wrapping to "000".
            // One wrong try leaves two attempts.
            var wrong = ((int.Parse(vm.PairingCode!) + 1) % 1000).ToString("000");
            await phone.SendAsync(new PairingRequestMessage(new PairingRequest { Code = wrong }));
            var rejected = (await phone.ReceiveAsync<PairingResultMessage>()).Payload;
            Assert.Equal((PairingOutcome.Rejected, 2), (rejected.Outcome, rejected.RemainingAttempts));
            await phone.SendAsync(new PairingRequestMessage(new PairingRequest { Code = vm.PairingCode! }));
            Assert.Equal(PairingOutcome.Accepted, (await phone.ReceiveAsync<PairingResultMessage>()).Payload.Outcome);

            // Only old-1 is skipped, because it is the only asset already in the index.
            Assert.Equal(new[] { "old-1" }, await phone.SendManifestAsync(assets));
            Assert.Equal(FileAckResult.Stored, (await phone.SendFileAsync("p-1", 0, "IMG_0001.JPG", photo)).Result);
            Assert.Equal(FileAckResult.Stored, (await phone.SendFileAsync("live-1", 0, "IMG_0002.JPG", photo)).Result);
            Assert.Equal(FileAckResult.Stored, (await phone.SendFileAsync("live-1", 1, "IMG_0002.MOV", video)).Result);
            // The data is intact but the declared CRC is not its checksum, so the PC rejects the
            // file.
            var damaged = await phone.SendFileAsync("bad-1", 0, "IMG_0003.JPG", photo, crc: 12345);
            Assert.Equal(FileAckResult.ChecksumMismatch, damaged.Result);
            await phone.SendAsync(new SessionEndMessage(new SessionEnd { Reason = SessionEndReason.Completed }));
            // A Completed SessionEnd ends the run. The wait is capped so a hung session fails the
            // test.
            await vm.RunTask.WaitAsync(TimeSpan.FromSeconds(10));
        }

        Assert.Equal(ReceivePhase.Finished, vm.Phase);
        // Three files are stored (the photo and the live pair), one is rejected and one asset is
        // skipped. The progress still reaches 1.0 and "3 of 3 items", so a rejected item counts as
        // handled.
        Assert.Equal((3, 1, 1), (vm.Summary!.StoredFileCount, vm.Summary.RejectedFileCount, vm.Summary.SkippedAssetCount));
        Assert.Equal(1.0, vm.FractionCompleted);
        Assert.Equal("3 of 3 items", vm.CountsText);

        // Files land in "PhotoToDrive_" plus the device name, then Photos, under the chosen
        // destination. The damaged file is not left there.
        var photos = Path.Combine(destination, "PhotoToDrive_Test iPhone", "Photos");
        Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0002.JPG", "IMG_0002.MOV" },
            Directory.GetFiles(photos).Select(Path.GetFileName).Order().ToArray());
        Assert.Equal(video, File.ReadAllBytes(Path.Combine(photos, "IMG_0002.MOV")));
        // Each written file takes the asset's creation date as its last write time.
        Assert.Equal(assets[1].CreationDate, File.GetLastWriteTimeUtc(Path.Combine(photos, "IMG_0001.JPG")));
        using (var index = new BackupIndex(BackupFolderLayout.DatabasePath(backupRoot)))
        {
            Assert.True(index.IsBackedUp("p-1", ""));
            Assert.True(index.IsBackedUp("live-1", ""));
            // The two stored assets are recorded as backed up, and the asset whose file failed its
            // check is not.
            Assert.False(index.IsBackedUp("bad-1", "IMG_0003.JPG"));
        }

        // The destination becomes a library named after its folder, and closing hands that library
        // to the callback.
        var library = store.Libraries.Single(l => l.FolderPath == Path.GetFullPath(destination));
        Assert.Equal("Backups", library.Name);
        vm.CloseCommand.Execute(null);
        Assert.Equal(library, Assert.Single(closed));

        // The same assets again: all of them are skipped.
        var again = StartReceiving(store, destination);
        using (var phone = await FakePhone.ConnectAsync(again.Port))
        {
            await phone.PairAsync(again.PairingCode!);
            Assert.Equal(new[] { "old-1", "p-1", "live-1" }, await phone.SendManifestAsync(assets[..3]));
            await phone.SendAsync(new SessionEndMessage(new SessionEnd { Reason = SessionEndReason.Completed }));
            await again.RunTask.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // Nothing is stored the second time.
        Assert.Equal((0, 3), (again.Summary!.StoredFileCount, again.Summary.SkippedAssetCount));
    }

    [Fact]
    public async Task AnIncompatiblePhoneIsToldSoAndTheReceiveFails()
    {
        using var store = new LibraryStore();
        var vm = StartReceiving(store, TestEnvironment.NewTempFolder("Incompatible"));
        using var phone = await FakePhone.ConnectAsync(vm.Port);
        // A version one above the PC's still gets a HelloAck. It is followed by a SessionEnd
        // giving the reason, and the phase ends as Failed.
        await phone.SendAsync(new HelloMessage(new Hello { ProtocolVersion = P2PService.ProtocolVersion + 1, Device = FakePhone.Device }));
        await phone.ReceiveAsync<HelloAckMessage>();
        Assert.Equal(SessionEndReason.IncompatibleVersion, (await phone.ReceiveAsync<SessionEndMessage>()).Payload.Reason);
        await vm.RunTask.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ReceivePhase.Failed, vm.Phase);
    }

    [Fact]
    public async Task AFileBeforePairingIsAProtocolErrorAndNothingIsWritten()
    {
        using var store = new LibraryStore();
        var destination = TestEnvironment.NewTempFolder("Unpaired");
        var vm = StartReceiving(store, destination);
        using var phone = await FakePhone.ConnectAsync(vm.Port);
        await phone.SendAsync(new HelloMessage(new Hello { ProtocolVersion = P2PService.ProtocolVersion, Device = FakePhone.Device }));
        await phone.ReceiveAsync<HelloAckMessage>();
        // A FileBegin before pairing ends the session with Error and a message. The destination
        // stays empty, so not even the device folder is created.
        await phone.SendAsync(new FileBeginMessage(new FileBegin { AssetID = "x", Filename = "x.jpg" }));
        var end = (await phone.ReceiveAsync<SessionEndMessage>()).Payload;
        Assert.Equal(SessionEndReason.Error, end.Reason);
        Assert.False(string.IsNullOrEmpty(end.Message));
        await vm.RunTask.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ReceivePhase.Failed, vm.Phase);
        Assert.Empty(Directory.GetFileSystemEntries(destination));
    }

    [Fact]
    public async Task CancellingTellsThePhone()
    {
        using var store = new LibraryStore();
        var vm = StartReceiving(store, TestEnvironment.NewTempFolder("Cancelled"));
        using var phone = await FakePhone.ConnectAsync(vm.Port);
        await phone.PairAsync(vm.PairingCode!);
        // Cancelling after pairing sends CancelledByUser to the phone before the run ends.
        vm.CancelCommand.Execute(null);
        Assert.Equal(SessionEndReason.CancelledByUser, (await phone.ReceiveAsync<SessionEndMessage>()).Payload.Reason);
        await vm.RunTask.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
