/*
 * Drives MainViewModel against the real application data. The tests add libraries through the name
 * editor, rename, reorder and remove them, index a folder and filter it by sidebar destination,
 * show a library whose folder is gone, and save the language choice. Saved state is checked by
 * opening a fresh LibraryStore or MainViewModel and reading back what was written. The AppData
 * collection keeps these tests from running alongside others that use the same files.
 */
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;
using PhotoDriveViewer.ViewModels;

namespace PhotoDriveViewer.Tests;

/// <summary>Libraries and indexing through the main window's view model (they share libraries.json).</summary>
[Collection("AppData")]
public class MainViewModelTests
{
    [Fact]
    public async Task LibrariesAreAddedRenamedMovedAndRemovedAndSaved()
    {
        // NewTempFolder is given "Trips: 2024", and the editor is expected to propose "Trips
        // 2024", without the colon.
        var first = TestEnvironment.NewTempFolder("Trips: 2024");
        var second = TestEnvironment.NewTempFolder("Family");
        using var vm = new MainViewModel();
        // The store may already hold libraries from earlier tests, so counts are compared with
        // this starting value.
        var before = vm.Store.Libraries.Count;

        vm.Store.PendingFolderPath = first;
        var editor = Assert.IsType<LibraryNameEditor>(vm.NameEditor);
        Assert.Equal("Trips 2024", editor.Text);
        // A blank name, a name one character over MaxLength, and a name with "|" are each refused.
        // The editor shows a message, the confirm command reports it cannot run, and executing it
        // anyway adds nothing.
        foreach (var rejected in new[] { "  ", new string('x', LibraryNameValidator.MaxLength + 1), "a|b" })
        {
            editor.Text = rejected;
            Assert.NotNull(editor.Message);
            Assert.False(editor.ConfirmCommand.CanExecute(null));
            editor.ConfirmCommand.Execute(null);
        }

        Assert.Equal(before, vm.Store.Libraries.Count);
        editor.Text = "Trips";
        // Confirming a valid name closes the editor, clears the pending path, adds the library and
        // selects it.
        editor.ConfirmCommand.Execute(null);
        Assert.Null(vm.NameEditor);
        Assert.Null(vm.Store.PendingFolderPath);
        var trips = vm.Store.Libraries.Single(l => l.FolderPath == first);
        Assert.Equal(SidebarDestination.Library(trips.Id), vm.SelectedDestination);

        vm.Store.PendingFolderPath = second;
        // The second folder is accepted with its proposed name unchanged.
        vm.NameEditor!.ConfirmCommand.Execute(null);
        var family = vm.Store.Libraries.Single(l => l.FolderPath == second);
        Assert.Equal(5, vm.SidebarEntries.Count(e => e.Library == family));

        vm.BeginRenameCommand.Execute(trips);
        // The surrounding spaces are trimmed, so the sidebar row reads "Holidays".
        vm.NameEditor!.Text = " Holidays ";
        vm.NameEditor.ConfirmCommand.Execute(null);
        Assert.Contains(vm.SidebarEntries, e => e.IsLibraryRow && e.Label == "Holidays");
        // Renaming another library leaves the selection on the most recently added one.
        Assert.Equal(SidebarDestination.Library(family.Id), vm.SelectedDestination);

        // Family is placed directly before Holidays. The order is then read through a new
        // LibraryStore, so the check is against what was saved, not the in-memory list.
        vm.MoveLibrary(family.Id, trips.Id, insertBefore: true);
        await vm.LoadTask;

        using (var reread = new LibraryStore())
        {
            var names = reread.Libraries.Select(l => l.Name).ToList();
            Assert.Equal(names.IndexOf("Family") + 1, names.IndexOf("Holidays"));
        }

        vm.RemoveLibraryCommand.Execute(family);
        // Removing the selected library also clears the selection.
        Assert.Null(vm.SelectedDestination);
        Assert.DoesNotContain(vm.SidebarEntries, e => e.Library == family);
        using (var reread = new LibraryStore())
        {
            Assert.DoesNotContain(reread.Libraries, l => l.Id == family.Id);
            Assert.Contains(reread.Libraries, l => l.Id == trips.Id && l.Name == "Holidays");
        }
    }

    [Fact]
    public async Task LibraryIsIndexedFilteredAndReadBackFromItsIndex()
    {
        var folder = TestEnvironment.NewTempFolder("Camera");
        var taken = new DateTime(2024, 5, 1, 10, 0, 0);
        TestMedia.WriteJpeg(Path.Combine(folder, "IMG_0001.jpg"), new TestMedia.Exif(
            Orientation: 6, Taken: taken, Make: "Apple", Latitude: 39.9042, Longitude: 116.4074));
        // IMG_0002 has a matching .MOV, so it becomes a live photo. The screenshot name is what
        // the junk view is expected to catch. The video's day, 2023-01-05, can only come from its
        // file name, since the file is just zero bytes. notes.txt must not be indexed.
        TestMedia.WriteJpeg(Path.Combine(folder, "IMG_0002.jpg"), new TestMedia.Exif(Taken: taken.AddHours(2), Make: "Apple"));
        File.WriteAllBytes(Path.Combine(folder, "IMG_0002.MOV"), new byte[64]);
        File.WriteAllBytes(Path.Combine(folder, "Screenshot_20240301_101010.png"), new byte[64]);
        File.WriteAllBytes(Path.Combine(folder, "VID_20230105_101010.mp4"), new byte[64]);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not media");

        Guid id;
        using (var vm = new MainViewModel())
        {
            var library = vm.Store.AddLibrary(folder, "Camera")!;
            id = library.Id;
            // Selecting the library starts the load. LoadTask covers the scan, the index and the
            // junk classification, which all finish before the assertions.
            vm.SelectedDestination = SidebarDestination.Library(id);
            await vm.LoadTask;
            // The junk step ran: nothing it touched may fail in a finalizer and abort the process.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Days run newest first. Within a day IMG_0002, taken at 12:00, comes before IMG_0001,
            // taken at 10:00. The screenshot is absent from the main view, and the .MOV appears
            // only as IMG_0002's live video.
            Assert.Equal(new[] { new DateTime(2024, 5, 1), new DateTime(2023, 1, 5) }, vm.Sections.Select(s => s.Day));
            Assert.Equal(new[] { "IMG_0002.jpg", "IMG_0001.jpg", "VID_20230105_101010.mp4" }, Names(vm.Items));
            var photo = vm.Items.Single(i => i.Path.EndsWith("IMG_0001.jpg"));
            Assert.Equal(6, photo.Orientation);
            // Compared to three decimal places, so small rounding in the stored value is allowed.
            Assert.Equal(39.9042, photo.Latitude!.Value, 3);
            var live = vm.Items.Single(i => i.IsLivePhoto);
            Assert.EndsWith("IMG_0002.MOV", live.LiveVideoPath);
            Assert.True(vm.Store.Library(id)!.JunkClassificationCompleted);

            // Open reads Items straight after changing the destination, so filtering within a
            // loaded library needs no await. Photos include the live photo, and LivePhotos holds
            // only it.
            Assert.Equal(new[] { "IMG_0002.jpg", "IMG_0001.jpg" }, Names(Open(vm, SidebarDestination.Photos(id))));
            Assert.Equal(new[] { "VID_20230105_101010.mp4" }, Names(Open(vm, SidebarDestination.Videos(id))));
            Assert.Equal(new[] { "IMG_0002.jpg" }, Names(Open(vm, SidebarDestination.LivePhotos(id))));
            var junk = Open(vm, SidebarDestination.Junk(id));
            Assert.Equal(new[] { "Screenshot_20240301_101010.png" }, Names(junk));
            // Each junk item records the classifier version that judged it.
            Assert.Equal(JunkPhotoClassifier.Version, junk[0].JunkClassifierVersion);
        }

        // A new run of the program: the index is read back and kept by the sync.
        LibrarySessionCache.Remove(id);
        // With the in-memory entry removed, this view model has to load from the saved index. The
        // junk view still lists the screenshot.
        using (var again = new MainViewModel())
        {
            again.SelectedDestination = SidebarDestination.Junk(id);
            await again.LoadTask;
            Assert.Equal(new[] { "Screenshot_20240301_101010.png" }, Names(again.Items));
            using var index = new MediaIndexStore(id);
            // Four entries are indexed: both JPEGs, the video and the screenshot. The .MOV and
            // notes.txt are not entries of their own.
            Assert.Equal(4, index.Count());
            // Loading from the index fills the session cache again with the same four items.
            Assert.True(LibrarySessionCache.TryGet(id, out var cached));
            Assert.Equal(4, cached.Count);
        }
    }

    [Fact]
    public async Task MissingFolderShowsItsIndexWithANoticeAndIsNotScanned()
    {
        var folder = TestEnvironment.NewTempFolder("Drive");
        using var vm = new MainViewModel();
        var library = vm.Store.AddLibrary(folder, "Drive")!;
        // The index is written directly with a completed item, so there is something to show once
        // the folder is gone.
        using (var index = new MediaIndexStore(library.Id))
            index.UpsertMany(new[] { new MediaItem { Path = Path.Combine(folder, "a.jpg"), CaptureDate = DateTime.Now, MetadataComplete = true } });
        Directory.Delete(folder);
        // RefreshAvailability notices the deleted folder, and the sidebar marks the library
        // unavailable.
        vm.Store.RefreshAvailability();
        Assert.False(vm.SidebarEntries.First(e => e.Library == library).IsAvailable);

        vm.SelectedDestination = SidebarDestination.Library(library.Id);
        // Only the indexed item is shown, with a notice. No session cache entry is made, because
        // no scan of the folder ran.
        await vm.LoadTask;
        Assert.Single(vm.Items);
        Assert.NotNull(vm.Notice);
        Assert.False(LibrarySessionCache.TryGet(library.Id, out _));
    }

    [Fact]
    public void TheChosenLanguageIsSavedForTheNextStart()
    {
        using var vm = new MainViewModel();
        try
        {
            // The change is not applied live: the notice asks for a restart, and Load reads the
            // choice back from where it was saved.
            vm.SetLanguageCommand.Execute(LanguagePreference.TraditionalChinese);
            Assert.Equal(Loc.Text("notice.language_restart"), vm.Notice);
            LanguagePreference.Load();
            Assert.Equal(LanguagePreference.TraditionalChinese, LanguagePreference.Saved);
        }
        finally
        {
            // English is saved again even if an assertion fails, so later runs do not start in
            // another language.
            LanguagePreference.Save(LanguagePreference.English);
        }
    }

    /// <summary>
    /// Changes the destination and returns Items at once, without awaiting LoadTask.
    /// </summary>
    private static IReadOnlyList<MediaItem> Open(MainViewModel vm, SidebarDestination destination)
    {
        vm.SelectedDestination = destination;
        return vm.Items;
    }

    /// <summary>
    /// Only file names are compared, so the assertions do not depend on the temp folder's path.
    /// </summary>
    private static string[] Names(IEnumerable<MediaItem> items) => items.Select(i => Path.GetFileName(i.Path)).ToArray();
}
