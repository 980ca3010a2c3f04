/*
 * Holds one remote directory as the server reports it: path, file count, total size, creation
 * time, modification times and owner id. Missing counts and owner become zero or empty at
 * construction, so later code never sees null there. DepthPath turns the root "/" into an empty
 * string and leaves every other path unchanged.
 */
using System.Diagnostics.CodeAnalysis;

namespace TelbeZo.Core;

/// <summary>
/// Represents Metapics directory
/// </summary>
public class MDirectory
{
    /// <summary>
    /// Full path to directory
    /// </summary>
    public readonly string Path;

    /// <summary>
    /// Number of files in directory (not sure)
    /// </summary>
    public readonly int TotalFiles;

    /// <summary>
    /// Size of all files in directory (not sure)
    /// </summary>
    public readonly long TotalSize;

    /// <summary>
    /// Date of directory creation (not sure)
    /// </summary>
    public readonly long CreateTime;

    /// <summary>
    /// Modification time values for directory (not sure) 
    /// </summary>
    public readonly ModificationTimes Modification;

    /// <summary>
    /// User id 
    /// </summary>
    public readonly string UserId;

    /// <summary>
    /// "Path" excluding special value for root, for using for exchanging data with Metapics
    /// </summary>
    public string DepthPath => Path == "/" ? string.Empty : Path;

    /// <summary>
    /// A null file count or size becomes 0, so a directory reported without counts compares equal
    /// in DataEquals to one reported with explicit zeros.
    /// </summary>
    public MDirectory(string path, int? filestotal, long? sizeTotal, ModificationTimes modificationtimes, long createTime, string userId)
    {
        Path = path;
        TotalFiles = filestotal ?? 0;
        TotalSize = sizeTotal ?? 0;
        Modification = modificationtimes;
        CreateTime = createTime;
        UserId = userId ?? string.Empty;
    }

    /// <summary>
    /// Compares data of directories (not all modification times, no dates, no user)
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool DataEquals(MDirectory other)
    {
        // Modification, CreateTime and UserId are ignored, so two snapshots that differ only in
        // times or owner still count as equal; a null other throws NullReferenceException.
        return Path == other.Path
            && TotalFiles == other.TotalFiles
            && TotalSize == other.TotalSize;
    }
}
