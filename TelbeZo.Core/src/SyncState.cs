/*
 * Combines a batch of SyncFiles into shared running totals. Each file's DownloadSize and Progress
 * changes are applied to the totals as deltas, so callers read overall size and bytes done without
 * re-summing. Callers report each file's state through SetSyncStarted, SetSyncCompleted and
 * AddError, which set the file's status and raise the matching event. GetSpeed samples throughput
 * between successive calls.
 */
using System.Collections.Immutable;

namespace TelbeZo.Core;

public class SyncState
{
    public                ImmutableArray<MDirectory>            Directories;
    public readonly       ImmutableArray<SyncFile>              Files;
    private readonly      Bindable<long>                        _DownloadSize = new(0);
    private readonly      Bindable<long>                        _Progress     = new(0);
    public IReadOnlyBindable<long>                              DownloadSize => _DownloadSize;
    public IReadOnlyBindable<long>                              Progress     => _Progress;
    private readonly List<SyncFile>                           _Errors       = new();
    public IReadOnlyList<SyncFile>                            Errors        => _Errors;

    public event Action<SyncFile, OperationError>             OnError         = delegate { };
    public event Action<SyncFile>                             OnStartDownload = delegate { };
    public event Action<SyncFile>                             OnDownload      = delegate { };
    /// <summary>
    /// Baseline for GetSpeed: the total progress and time at the previous call, or at construction.
    /// </summary>
    private      long                                         LastCheckedSize = 0;
    private      DateTime                                     LastCheckedTime = DateTime.Now;

    public SyncState(ImmutableArray<SyncFile> files, ImmutableArray<MDirectory> dirs)
    {
        Directories = dirs;
        Files      = files;
        long size = 0;
        foreach (var file in Files)
        {
            size += file.DownloadSize.Value;
            // Handlers add the new value minus the old, so any later change to a file keeps the
            // totals in step; the initial sum is assigned once after the loop.
            file.DownloadSize.Changed += (oldv, newv) => _DownloadSize.Value = _DownloadSize.Value - oldv + newv;
            file.Progress.Changed     += (oldv, newv) => _Progress.Value = _Progress.Value - oldv + newv;
        }

        _DownloadSize.Value = size;
    }

    public void AddError(SyncFile file, OperationError error) => AddError(file.Progress.Value, file, error);

    /// <summary>
    /// The downloaded parameter is the amount taken back from the file's progress; the one-argument
    /// overload passes the file's whole current progress.
    /// </summary>
    public void AddError(long downloaded, SyncFile file, OperationError error)
    {
        file.Status = SyncFileStatus.Error;
        file.Error  = error;
        _Errors.Add(file);

        // Lowering the file's progress fires its Changed handler, which removes the same amount
        // from the total progress, while the file's size is taken off the total directly, e.g. a
        // 100-byte file failing after 40 bytes lowers total progress by 40 and total size by 100.
        file.Progress.Value -= downloaded;
        _DownloadSize.Value -= file.DownloadSize.Value;

        OnError.Invoke(file, error);
    }

    public void SetSyncStarted(SyncFile file)
    {
        file.Status = SyncFileStatus.InProgress;
        OnStartDownload.Invoke(file);
    }

    public void SetSyncCompleted(SyncFile file)
    {
        file.Status = SyncFileStatus.Success;
        OnDownload.Invoke(file);
    }

    public long GetSpeed()
    {
        // Returns bytes per second since the previous call and makes now the new baseline, e.g.
        // progress going from 1000 to 5000 over 2 seconds gives 2000.
        var speed = Progress.Value - LastCheckedSize;
        var time  = DateTime.Now   - LastCheckedTime;
        LastCheckedSize = Progress.Value;
        LastCheckedTime = DateTime.Now;
        return (long)(speed / time.TotalSeconds);
    }
}
