/*
 * Holds the per-file pieces of the remote model: four change counters, the name, size and storage
 * location of each stored file, and a variant whose name can be rewritten into a full path once
 * its owning MFile is known.
 */
using System;

namespace TelbeZo.Core;

public readonly struct ModificationTimes
{
    /// <summary>
    /// The four counters are independent. IsNewerThan is true when any one of them is larger, so
    /// (5,0,0,0) against (1,9,9,9) returns true in both directions.
    /// </summary>
    public readonly long Files, Metadata, Presence, Status;

    public ModificationTimes(long files = 0, long metadata = 0, long presence = 0, long status = 0)
    {
        Files = files;
        Metadata = metadata;
        Presence = presence;
        Status = status;
    }

    /// <summary>
    /// Checks whether any current value is higher than values of other object
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public bool IsNewerThan(ModificationTimes time) =>
        Files > time.Files || Metadata > time.Metadata || Presence > time.Presence || Status > time.Status;
}

/// <summary>
/// Represents a file type (not sure "formats" are types)
/// </summary>
public class MFileType
{
    /// <summary>
    /// Filename of file
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// Size in bytes of file
    /// </summary>
    public readonly long Size;
    /// <summary>
    /// Location info of file
    /// </summary>
    public readonly FileLocation? Location;

    public MFileType(string fileName, long size, FileLocation? location = null)
    {
        // Names are stored with a leading slash, so "a.jpg" becomes "/a.jpg"; an empty name throws
        // IndexOutOfRangeException because the first character is read.
        FileName = fileName[0] != '/' ? "/" + fileName : fileName;
        Size = size;
        Location = location;
    }

    public class FileLocation
    {
        public string Server;
        public string Id;

        public FileLocation(string server, string id)
        {
            Server = server;
            Id = id;
        }
    }
}

/// <summary>
/// Versions of MFileType and its members in forms that can have filenames modified after loading (because of internal inconsistencies)
/// </summary>
public class ModifyableMFileType : MFileType
{
    public ModifyableMFileType(string fileName, long size, FileLocation? location = null) : base(fileName, size, location)
    {
    }

    /// <summary>
    /// Sets Parent object to determine all paths to file need by signed url creation and upload
    /// </summary>
    public void SetParent(MFile file)
    {
        var dirname = file.Directory;
        // Append "/" at end if missing
        if (!dirname.EndsWith("/")) dirname += '/';

        // Get main filename (if selected) from MFile and use only that portion as filename
        string filename = FileName;
        if (!string.IsNullOrWhiteSpace(file.MainFilePath))
        {
            var fnsplit = file.MainFilePath.Split(new[] { '\\', '/' });
            filename = fnsplit[^1];
        }
        // Keeps only the extension of the current name and takes the base name from MainFilePath
        // when it is set. Directory "/Photos", MainFilePath "C:\x\IMG_1.tif" and FileName
        // "/abc.jpg" give "/Photos/IMG_1.jpg"; without MainFilePath the result is
        // "/Photos/abc.jpg".
        FileName = dirname + System.IO.Path.GetFileNameWithoutExtension(filename) + System.IO.Path.GetExtension(FileName);
    }
}
