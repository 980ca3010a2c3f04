/*
 * DatabaseStorage round trips, the Syncer's choice of files to download, and the console commands
 * that need no server.
 */
using TelbeZo.Core;
using TelbeZo.Core.Commands;

namespace TelbeZo.Tests;

/// <summary>
/// Checks DatabaseStorage and Syncer on their own. Each test uses a storage user name with a fresh
/// Guid, so no test sees another test's data. Item builds a received remote file whose id and name
/// the filter tests vary. The settings that these tests change are reset in finally blocks.
/// </summary>
public class StorageAndSyncerTests
{
    /// <summary>
    /// Builds a received remote file under "/". It has one file type whose location carries the id.
    /// files becomes its modification time, so a larger value makes it newer than a stored copy.
    /// </summary>
    private static MFile Item(string id, string name, long files = 1)
        => new(id, MFileState.Received, new MFile.ModifyableFilesByExtension(new ModifyableMFileType(name, 4, new MFileType.FileLocation("s", id))),
            null, new ModificationTimes(files), "/", false, "");

    [Fact]
    public async Task DatabaseStorageRoundTripsAndReopens()
    {
        var user = "storage-" + Guid.NewGuid().ToString("N");
        Mapping mapping = [];
        mapping["/"] = "/local";
        // "/a" is given a sync state without a path of its own, so its local path derives from "/"
        // as "/local/a".
        mapping.SetSyncState("/a", true);
        // Modification times 1 to 4 and a last update time of 1500 ms, so each field can be told
        // apart on reload.
        var first = new LocalFileInfo("id1", "/a.jpg", null, "/a.mov", new ModificationTimes(1, 2, 3, 4), false, DateTimeOffset.FromUnixTimeMilliseconds(1500));

        // The storage is disposed before the data is reopened under another case.
        using (var storage = new DatabaseStorage(user))
        {
            await storage.SaveMapping(mapping, default);
            await storage.SetInfo(first, default);
            await storage.SetInfo(new LocalFileInfo("id2", "/b.jpg", "/b.eps", null, default, true), default);
            // An update of id1, not a second row.
            await storage.SetInfo(first.WithPath(MFileFormat.Eps, "/a.eps"), default);
            // The second save replaces the stored state of "/".
            mapping.SetSyncState("/", false);
            await storage.SaveMapping(mapping, default);
        }

        // The same name in upper case reaches the same data.
        using var reopened = new DatabaseStorage(user.ToUpperInvariant());
        var info = (await reopened.LoadInfo(default)).OrderBy(x => x.Id).ToArray();
        Assert.Equal(["id1", "id2"], info.Select(x => x.Id));
        Assert.Equal("/a.eps", info[0].EpsPath);
        Assert.Equal("/a.mov", info[0].MovPath);
        // Status is read back from the fourth value given to ModificationTimes.
        Assert.Equal(4, info[0].Modification.Status);
        Assert.Equal(1500, info[0].LastUpdate!.Value.ToUnixTimeMilliseconds());
        // A record saved without a last update time reads back null. Its AddId flag is kept.
        Assert.Null(info[1].LastUpdate);
        Assert.True(info[1].AddId);

        var loaded = (await reopened.LoadMappings(default)).OrderBy(x => x.Key).ToArray();
        Assert.Equal(["/", "/a"], loaded.Select(x => x.Key));
        Assert.False(loaded[0].Value.SyncEnabled);
        Assert.Equal(Path.Combine("/local", "a"), loaded[1].Value.LocalPath);
    }

    [Fact]
    public async Task FilterFilesToSyncSkipsOrRenamesDuplicates()
    {
        var local = TestEnvironment.NewFolder("filter");
        // "a.jpg" exists locally, and the storage knows id "known" at that path with modification
        // time 1.
        File.WriteAllText(Path.Combine(local, "a.jpg"), "known");
        using var storage = new DatabaseStorage("filter-" + Guid.NewGuid().ToString("N"));
        await storage.SetInfo(new LocalFileInfo("known", "/a.jpg", null, null, new ModificationTimes(1), false), default);

        var syncer = await Syncer.Create("sid", "uid", storage, default);
        syncer.Mapping["/"] = local;
        syncer.Mapping.SetSyncState("/", true);
        var settings = SettingsStore.Settings;

        try
        {
            settings.DownloadDuplicates = false;
            // With DownloadDuplicates off, "known" is skipped because it is already synced.
            // "other" has the same name and is skipped as a duplicate. Only "new" remains.
            var files = syncer.FilterFilesToSync([Item("known", "a.jpg"), Item("other", "a.jpg"), Item("new", "b.jpg")]);
            Assert.Equal(["new"], files.Select(x => x.File.Id));

            settings.DownloadDuplicates = true;
            // With DownloadDuplicates on, "other" is kept and marked AddId, while "new" is not
            // marked.
            files = syncer.FilterFilesToSync([Item("known", "a.jpg"), Item("other", "a.jpg"), Item("new", "b.jpg")]);
            Assert.Equal(["other", "new"], files.Select(x => x.File.Id));
            Assert.True(files[0].File.AddId);
            Assert.False(files[1].File.AddId);

            // A newer remote item is downloaded again.
            files = syncer.FilterFilesToSync([Item("known", "a.jpg", files: 2)]);
            Assert.Equal("Remote file modification times are newer", Assert.Single(files).SyncReason);
        }
        finally
        {
            // The global setting is reset for the other tests.
            settings.DownloadDuplicates = false;
        }
    }

    [Fact]
    public async Task CommandsAreFoundByTheirFirstWord()
    {
        // A command matches only on its whole first word, so "enables" finds nothing.
        Assert.Equal("enable", CommandHelper.Commands.GetByCommandString("enable /Photos")!.Name);
        Assert.Equal("dirs", CommandHelper.Commands.GetByCommandString("dirs")!.Name);
        Assert.Null(CommandHelper.Commands.GetByCommandString("enables /Photos"));

        using var service = await SyncService.Create("sid", "uid", new DatabaseStorage("commands-" + Guid.NewGuid().ToString("N")), default);
        // "enable" followed only by spaces names no folder and returns FolderNotGiven as a
        // localized error.
        var result = CommandHelper.Commands.GetByCommandString("enable")!.TryExecute("enable   ", service);
        var error = Assert.IsType<LocalizedOperationError>(result!.Value.Error);
        Assert.Equal(Localized.Console.FolderNotGiven.Key, error.LocalizedMessage.Key);

        // A successful command returns null and takes effect at once.
        Assert.Null(CommandHelper.Commands.GetByCommandString("pause")!.TryExecute("pause", service));
        Assert.True(service.IsPaused.Value);
        CommandHelper.Commands.GetByCommandString("resume")!.TryExecute("resume", service);
        Assert.False(service.IsPaused.Value);
    }

    [Fact]
    public async Task ThrottledTasksGoOnAfterOneFails()
    {
        // The first task has already failed. The combined task must still finish within 5 seconds
        // and then rethrow the IOException itself.
        var all = Syncer.WhenAll(1, new[] { Task.FromException<int>(new IOException("lost")), Task.FromResult(2) });
        Assert.Same(all, await Task.WhenAny(all, Task.Delay(5000)));
        Assert.Equal("lost", (await Assert.ThrowsAsync<IOException>(() => all)).Message);
    }
}
