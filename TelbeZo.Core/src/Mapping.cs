/*
 * Maps remote folder paths to DirInfo entries. A remote file or folder takes its local path and
 * its sync state from the closest mapped folder above it (or itself), so mapping "/" maps the
 * whole tree. Each change raises OnUpdate, which the Syncer saves on, and UpdateEntryWeakEvent for
 * the changed entry.
 */
using System.Collections;

namespace TelbeZo.Core;

public class Mapping : IEnumerable<KeyValuePair<string, DirInfo>>
{
    private const string InvalidPathChars = "<>:\"\\|?*";

    private readonly Dictionary<string, DirInfo> Dirs = new();
    private readonly WeakEventManager<string, DirInfo?> _UpdateEntryWeakEvent = new();

    public event Action OnUpdate = delegate { };

    public IReadOnlyWeakEventManager<string, DirInfo?> UpdateEntryWeakEvent => _UpdateEntryWeakEvent;

    public bool RootSpecified
    {
        get { lock (Dirs) return Dirs.ContainsKey("/"); }
    }

    /// <summary>
    /// Get: the local path of a remote file or folder, null when no folder above it is mapped.
    /// Set: the local folder of that remote folder.
    /// </summary>
    public string? this[string remotePath]
    {
        get
        {
            lock (Dirs)
            {
                var key = GetClosestKey(remotePath);
                if (key is null) return null;

                var relative = remotePath[key.Length..].TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                return relative.Length == 0 ? Dirs[key].LocalPath : Path.Combine(Dirs[key].LocalPath, relative);
            }
        }
        set
        {
            if (value is null) return;
            DirInfo info;
            lock (Dirs) info = Dirs.TryGetValue(remotePath, out var dir) ? dir.With(localPath: value) : new DirInfo(remotePath, value, GetClosestDir(remotePath).SyncEnabled);
            SetLocalDir(remotePath, info);
        }
    }

    public void SetLocalDir(string remotePath, DirInfo info)
    {
        lock (Dirs) Dirs[remotePath] = info;

        _UpdateEntryWeakEvent.Invoke(remotePath, info);
        OnUpdate();
    }

    /// <summary>
    /// An unmapped folder gets an entry with the local path it inherits.
    /// </summary>
    public void SetSyncState(string remotePath, bool enabled)
    {
        DirInfo info;
        lock (Dirs) info = Dirs.TryGetValue(remotePath, out var dir) ? dir.With(syncEnabled: enabled) : new DirInfo(remotePath, this[remotePath] ?? string.Empty, enabled);
        SetLocalDir(remotePath, info);
    }

    /// <summary>
    /// The entry of the closest mapped folder, or default (sync off) when there is none.
    /// </summary>
    public DirInfo GetClosestDir(string remotePath)
    {
        lock (Dirs)
        {
            var key = GetClosestKey(remotePath);
            return key is null ? default : Dirs[key];
        }
    }

    private string? GetClosestKey(string remotePath)
    {
        lock (Dirs)
        {
            for (string? path = remotePath; path is not null; path = GetRemoteDirectoryName(path))
            {
                if (Dirs.ContainsKey(path)) return path;
                if (path.Length == 0 || path == "/") return Dirs.ContainsKey("/") ? "/" : null;
            }
            return null;
        }
    }

    /// <summary>
    /// True for characters that no Windows or Linux file name may hold.
    /// </summary>
    public static bool HasInvalidPathChars(string path) => path.Any(x => char.IsControl(x) || InvalidPathChars.Contains(x));

    public static string? GetInvalidPath(IEnumerable<MDirectory> dirs) => dirs.Select(x => x.Path).FirstOrDefault(HasInvalidPathChars);

    public static string? GetInvalidPath(IEnumerable<MFile> files) => files.SelectMany(x => x.Files.GetTypes()).Select(x => x.FileName).FirstOrDefault(HasInvalidPathChars);

    /// <summary>
    /// The parent folder of a remote path: "/a/b.jpg" gives "/a", "/a.jpg" gives "", and a path
    /// with no parent gives null.
    /// </summary>
    public static string? GetRemoteDirectoryName(string? path)
    {
        var index = path?.LastIndexOf('/') ?? -1;
        if (index < 0 || path == "/") return null;
        return path![..index];
    }

    public IEnumerator<KeyValuePair<string, DirInfo>> GetEnumerator()
    {
        lock (Dirs) return Dirs.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
