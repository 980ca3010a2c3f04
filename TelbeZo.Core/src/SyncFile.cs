/*
 * Tracks one file queued for synchronization. The chosen format's entry supplies its name and byte
 * size, and the sync updates its status, error, progress and cancellation source as it runs.
 */
using System.Threading;

namespace TelbeZo.Core;

public class SyncFile
{
    public readonly string                FileName;
    public readonly MFile                 File;
    public readonly MFileFormat           Format;
    public          SyncFileStatus        Status;
    public          OperationError        Error;
    public readonly string                SyncReason;
    public readonly Bindable<long>        Progress            = new(0);
    public readonly Bindable<long>        DownloadSize        = new(0);
    public readonly CancellationTokenSource CancellationTokenSource = new();

    public SyncFile(MFile file, MFileFormat format, string syncReason, SyncFileStatus status = SyncFileStatus.Waiting)
    {
        File        = file;
        Format      = format;
        SyncReason  = syncReason;
        Status      = status;
        // The size of the chosen format seeds DownloadSize, which SyncState adds into its overall
        // total.
        var fileType = file.Files.GetType(format);
        FileName     = fileType.FileName;
        DownloadSize.Value = fileType.Size;
    }

    public string GetFolder()
    {
        var dir = Mapping.GetRemoteDirectoryName(FileName);
        // A null or empty directory name falls back to the root "/".
        return string.IsNullOrEmpty(dir) ? "/" : dir;
    }
}
