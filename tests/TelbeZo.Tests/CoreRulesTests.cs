/*
 * The rules that the sync jobs rest on, through the core's own classes: mapping resolution and
 * events, settings persisted to config.cfg, localized texts, the message helpers, the folder tree,
 * weak events and the cached sequence.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TelbeZo.Core;
using TelbeZo.Core.Configuration;

namespace TelbeZo.Tests;

/// <summary>
/// Checks core rules directly through the Core classes. Most facts build their own objects, such as
/// a fresh Mapping or WeakEventManager, and assert on the results. SettingsStore.Settings and
/// LocalizedString.Locale are shared by the whole process, so the facts that change them save the
/// old values first and put them back in finally blocks. The weak-event subscriptions use the test
/// instance as their owner, so their handlers stay alive only for as long as that instance does.
/// </summary>
public class CoreRulesTests
{
    /// <summary>
    /// A request type with one member. It gives Helpers.Send and Helpers.ParseJson an enum to write
    /// and read back.
    /// </summary>
    private enum Request { Ping }

    [Fact]
    public void MappingResolvesThroughTheClosestMappedFolder()
    {
        // An empty mapping has no entry to resolve through, so any path gives null and no root is
        // specified.
        Mapping mapping = [];
        Assert.Null(mapping["/a/b.jpg"]);
        Assert.False(mapping.RootSpecified);

        // A lookup takes the closest mapped ancestor of the remote path and appends the rest of
        // that path to its local folder. For example, "/a/b/c/y.jpg" finds "/a/b" and gives
        // "/other" plus "c/y.jpg".
        mapping["/"] = "/local";
        mapping["/a/b"] = "/other";

        Assert.True(mapping.RootSpecified);
        // "/a" has no entry of its own, so this falls back to "/": "/local" plus "a/x.jpg".
        // Path.Combine is used so the expected value carries the platform's separator.
        Assert.Equal(Path.Combine("/local", "a", "x.jpg"), mapping["/a/x.jpg"]);
        Assert.Equal(Path.Combine("/other", "c", "y.jpg"), mapping["/a/b/c/y.jpg"]);
        // A mapped folder itself resolves to its local path, with nothing appended.
        Assert.Equal("/local", mapping["/"]);
        // "/a/bc" is not under "/a/b".
        Assert.Equal(Path.Combine("/local", "a", "bc"), mapping["/a/bc"]);
    }

    [Fact]
    public void MappingInheritsSyncStateAndLocalPathAndRaisesEvents()
    {
        Mapping mapping = [];
        var updates = 0;
        var entries = new List<(string, DirInfo?)>();
        // OnUpdate is a plain event. UpdateEntryWeakEvent takes this test instance as the owner
        // that keeps the handler alive.
        mapping.OnUpdate += () => updates++;
        mapping.UpdateEntryWeakEvent.Subscribe(this, (path, info) => entries.Add((path, info)));

        mapping["/"] = "/local";
        // A local path alone does not enable sync. "/a/b" resolves to "/", which is still off.
        Assert.False(mapping.GetClosestDir("/a/b").SyncEnabled);

        // Enabling "/" carries over to every folder that has no entry of its own.
        mapping.SetSyncState("/", true);
        Assert.True(mapping.GetClosestDir("/a/b").SyncEnabled);

        // "/a" had no entry, so this creates one. Its local path is derived from "/" as
        // "/local/a".
        mapping.SetSyncState("/a", false);
        var a = Assert.Single(mapping, x => x.Key == "/a").Value;
        Assert.Equal(Path.Combine("/local", "a"), a.LocalPath);
        Assert.False(mapping.GetClosestDir("/a/b").SyncEnabled);
        // "/c" still inherits from "/", which is on.
        Assert.True(mapping.GetClosestDir("/c").SyncEnabled);

        // There are three changes and so three OnUpdate calls. The entry event reports "/" for the
        // path set and again for its sync state, then reports "/a", whose sync state is off.
        Assert.Equal(3, updates);
        Assert.Equal(["/", "/", "/a"], entries.Select(x => x.Item1));
        Assert.False(entries[^1].Item2!.Value.SyncEnabled);
    }

    [Fact]
    public void MappingPathRules()
    {
        // The result is the parent folder of a remote path. A file directly under the root gives
        // the empty string rather than "/". "/" itself and a path without a leading slash give
        // null.
        Assert.Equal("/a", Mapping.GetRemoteDirectoryName("/a/b.jpg"));
        Assert.Equal("", Mapping.GetRemoteDirectoryName("/a.jpg"));
        Assert.Null(Mapping.GetRemoteDirectoryName("/"));
        Assert.Null(Mapping.GetRemoteDirectoryName("a.jpg"));

        // Colons, wildcards, angle brackets, pipes, quotes, backslashes and tabs each make a path
        // invalid. Cyrillic letters and spaces do not.
        foreach (var bad in new[] { "/a:b", "/a?", "/a*b", "/a<b", "/a>b", "/a|b", "/a\"b", "/a\\b", "/a\tb" })
            Assert.True(Mapping.HasInvalidPathChars(bad), bad);
        Assert.False(Mapping.HasInvalidPathChars("/Фото/a b.jpg"));

        // Only the path of each MDirectory matters here. GetInvalidPath returns the path of the
        // one that has invalid characters, or null if there is none.
        var dirs = new[] { new MDirectory("/ok", 0, 0, default, 0, ""), new MDirectory("/bad:dir", 0, 0, default, 0, "") };
        Assert.Equal("/bad:dir", Mapping.GetInvalidPath(dirs));
        Assert.Null(Mapping.GetInvalidPath(dirs[..1]));
    }

    [Fact]
    public void SettingsAreWrittenToConfigAndReadBack()
    {
        // Settings is shared by the whole process. The three old values are kept here and restored
        // in finally.
        var settings = SettingsStore.Settings;
        var (interval, level, remap) = (settings.CheckInterval, settings.LogLevel, settings.MapMovToMp4);
        try
        {
            settings.CheckInterval = 17;
            settings.BLogLevel.Value = LogLevel.All;
            settings.MapMovToMp4 = MovRemap.OnlyExisting;

            // The file is read right after the properties are set, with no save call, so setting a
            // property must already have written config.cfg. The value set through BLogLevel.Value
            // is written as LogLevel.
            var config = File.ReadAllLines(Path.Combine(SettingsStore.ConfigDirectory, "config.cfg"));
            Assert.Contains("CheckInterval = 17", config);
            Assert.Contains("LogLevel = All", config);

            // LoadSettings is private and static, so it is called by reflection to build a
            // Settings from the file. The untouched ApiUrl must also survive the round trip.
            var load = typeof(SettingsStore).GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static)!;
            var loaded = (Settings)load.Invoke(null, null)!;
            Assert.Equal(17, loaded.BCheckInterval.Value);
            Assert.Equal(LogLevel.All, loaded.LogLevel);
            Assert.Equal(MovRemap.OnlyExisting, loaded.MapMovToMp4);
            Assert.Equal(settings.ApiUrl, loaded.ApiUrl);
        }
        finally
        {
            (settings.CheckInterval, settings.LogLevel, settings.MapMovToMp4) = (interval, level, remap);
        }
    }

    [Fact]
    public void LocalizedStringSwitchesLocaleAndFormats()
    {
        // The locale is global, so it is restored in finally.
        var before = LocalizedString.Locale;
        var changes = 0;
        LocalizedString.ChangeLangWeakEvent.Subscribe(this, () => changes++);
        try
        {
            // Exactly two locales are loaded. Each Lang entry's key ends with its locale after the
            // last dot.
            Assert.Equal(["en-US", "ru-RU"], LocalizedString.GetLoadedLocales().Order());
            Assert.Equal(["en-US", "ru-RU"], Localized.Lang.GetAll().Select(x => x.Key!.Split('.').Last()).Order());

            LocalizedString.SetLocale("en-US");
            // With fills the placeholder of the localized text in the current locale.
            Assert.Equal("Remote folder /x not found", Localized.Console.FolderNotFound.With("/x"));
            // ToString with a locale renders the text in that locale, whatever the current locale
            // is.
            Assert.Equal("Русский", Localized.Lang.GetByLocale("ru-RU").ToString("ru-RU"));

            LocalizedString.SetLocale("ru-RU");
            // The implicit conversion to string uses the current locale, which is now ru-RU.
            string text = Localized.General.Yes;
            Assert.Equal("Да", text);
            Assert.Equal("Yes", Localized.General.Yes.ToString("en-US"));
            // The size text follows the current locale: 1536 / 1024 gives 1.5, with the Russian
            // unit.
            Assert.Equal("1.5 КБ", Helpers.ToReadableSize(1536));
            // Each of the two SetLocale calls above is expected to raise ChangeLangWeakEvent once.
            Assert.Equal(2, changes);
            // A default LocalizedString renders as the empty string.
            Assert.Equal(string.Empty, default(LocalizedString).ToString());
        }
        finally
        {
            LocalizedString.SetLocale(before);
        }
    }

    [Fact]
    public async Task SendIsReadBackByParseJson()
    {
        // UTF-8 without a byte order mark, so the first line decodes without a leading marker
        // character.
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false));
        // Send returns true on success, here once with a payload and once without. The stream is
        // read without flushing the writer, so Send must leave the bytes in the stream itself.
        Assert.True(await Helpers.Send(writer, Request.Ping, new[] { 1, 2 }));
        Assert.True(await Helpers.Send(writer, Request.Ping));

        // Messages are separated by Environment.NewLine, so splitting on it gives one JSON line
        // per Send.
        var lines = Encoding.UTF8.GetString(stream.ToArray()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        var (request, value) = Helpers.ParseJson<Request>(lines[0])!.Value;
        Assert.Equal(Request.Ping, request);
        Assert.Equal([1, 2], value.ToObject<int[]>());
        // A message sent without a payload parses with a null value.
        Assert.Null(Helpers.ParseJson<Request>(lines[1])!.Value.Item2);
        // A request name that is not in the enum, or text that is not JSON, gives null instead of
        // throwing.
        Assert.Null(Helpers.ParseJson<Request>("{\"req\":\"Other\"}"));
        Assert.Null(Helpers.ParseJson<Request>("not json"));
    }

    [Fact]
    public void FolderTreeKeepsEachPathOnceAndForgetsARemovedBranch()
    {
        // Only the path of each MDirectory matters to the tree.
        MDirectory Dir(string path) => new(path, 0, 0, default, 0, "");
        // The build runs on Task.Run with a 5-second wait, so a hang on the duplicate "/" fails
        // the test instead of blocking it.
        var build = Task.Run(() => TreeItem.FromDirectories([Dir("/"), Dir("/"), Dir("/a"), Dir("/a/b")]));
        Assert.True(build.Wait(5000), "two folders of one path do not end the tree");
        var tree = build.Result;
        // The duplicate "/" is kept once, and the ordered walk gives parents before their
        // children.
        Assert.Equal(["/", "/a", "/a/b"], tree.RecurseValuesOrdered.Select(x => x.Key));

        // Removing "/a" also drops "/a/b" below it.
        tree.Remove("/a");
        Assert.Equal(["/"], tree.RecurseValues.Select(x => x.Key));
        Assert.False(tree.TryGetChild("/a/b", out _));
    }

    /// <summary>
    /// NoInlining keeps owner in this frame only. Once the method returns, it is reachable only
    /// through the two callbacks that capture it and through the returned WeakReference.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference SubscribeOwner(WeakEventManager manager, List<object> calls)
    {
        var owner = new object();
        manager.Subscribe(owner, () => calls.Add(owner));
        manager.Subscribe(owner, () => calls.Add(owner));
        return new WeakReference(owner);
    }

    [Fact]
    public void WeakEventLetsAnOwnerThatItsCallbackHoldsGo()
    {
        var manager = new WeakEventManager();
        var calls = new List<object>();
        var owner = SubscribeOwner(manager, calls);
        // Both subscriptions of the one owner run, so the count is 2.
        manager.Invoke();
        Assert.Equal(2, calls.Count);

        calls.Clear();
        // Collecting, then finalizing, then collecting again gives owner every chance to be freed.
        // The manager must not keep it alive through callbacks that capture it.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.False(owner.IsAlive);
        // Once the owner is gone, invoking the manager runs neither of its callbacks.
        manager.Invoke();
        Assert.Empty(calls);
    }

    [Fact]
    public void CachedSequenceGivesEachItemOnceAfterAPartialPass()
    {
        var reads = 0;
        // reads counts how many times the selector runs on the source.
        var cached = Enumerable.Range(1, 3).Select(x => { reads++; return x; }).Cached();
        Assert.Equal(1, cached.First());
        Assert.Equal([1, 2, 3], cached);
        Assert.Equal([1, 2, 3], cached);
        // Without caching, the partial pass and the two full passes would run the selector 1 + 3 +
        // 3 = 7 times. The assert pins the cached count.
        Assert.Equal(4, reads);
    }
}
