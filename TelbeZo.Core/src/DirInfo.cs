/*
 * Immutable record of one local and remote folder pair and whether it takes part in syncing;
 * changes are made by copying through With, never by mutation.
 */
namespace TelbeZo.Core;

/// <summary>
/// Stores info about a directory set to be synced
/// </summary>
public readonly struct DirInfo
{
    /// <summary>
    /// Remote path to directory (eg. /protected/Content/MYDir)
    /// </summary>
    public readonly string RemotePath;

    /// <summary>
    /// Path to local directory
    /// </summary>
    public readonly string LocalPath;

    /// <summary>
    /// State of enablement, whether it should be synced
    /// </summary>
    public readonly bool SyncEnabled;

    /// <summary>
    /// Assigns the fields as given with no checks. In With, a null argument means keep the current
    /// value, so With can never clear a path, while syncEnabled: false still works because the bool
    /// is nullable.
    /// </summary>
    public DirInfo(string remotePath, string localPath, bool syncEnabled)
    {
        RemotePath = remotePath;
        LocalPath = localPath;
        SyncEnabled = syncEnabled;
    }

    /// <summary>
    /// Copies object with specified parameters providing new values
    /// </summary>
    /// <param name="remotePath"></param>
    /// <param name="localPath"></param>
    /// <param name="syncEnabled"></param>
    /// <returns></returns>
    public DirInfo With(string? remotePath = null, string? localPath = null, bool? syncEnabled = null)
        => new(
            remotePath ?? RemotePath,
            localPath ?? LocalPath,
            syncEnabled ?? SyncEnabled
            );
}
