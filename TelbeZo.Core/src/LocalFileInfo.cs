/*
 * Holds, in readonly fields, one local item under an id: an optional path for each of the JPEG,
 * EPS and MOV formats, plus modification times, an AddId flag and an optional last update time.
 * WithPath changes a path by building a new instance that copies every other field.
 */
using System;

namespace TelbeZo.Core;

public class LocalFileInfo
{
    public readonly string Id;
    public readonly string? JpegPath, EpsPath, MovPath;
    public readonly ModificationTimes Modification;
    public readonly bool AddId;
    public readonly DateTimeOffset? LastUpdate;

    public LocalFileInfo(
        string id,
        string? jpegPath,
        string? epsPath,
        string? movPath,
        ModificationTimes modification,
        bool addId,
        DateTimeOffset? lastUpdate = null)
    {
        Id = id;
        JpegPath = jpegPath;
        EpsPath = epsPath;
        MovPath = movPath;
        Modification = modification;
        AddId = addId;
        LastUpdate = lastUpdate;
    }

    /// <summary>
    /// Formats outside the three known ones give false here, while GetPath and WithPath throw for
    /// them.
    /// </summary>
    public bool HasPath(MFileFormat format) => format switch
    {
        MFileFormat.Jpeg => JpegPath != null,
        MFileFormat.Eps => EpsPath != null,
        MFileFormat.Mov => MovPath != null,
        _ => false
    };

    public string? GetPath(MFileFormat format) => format switch
    {
        MFileFormat.Jpeg => JpegPath,
        MFileFormat.Eps => EpsPath,
        MFileFormat.Mov => MovPath,
        _ => throw new InvalidOperationException()
    };

    /// <summary>
    /// A null path clears that format, which HasPath then reports as false.
    /// </summary>
    public LocalFileInfo WithPath(MFileFormat format, string? path) => format switch
    {
        MFileFormat.Jpeg => new LocalFileInfo(Id, path, EpsPath, MovPath, Modification, AddId, LastUpdate),
        MFileFormat.Eps => new LocalFileInfo(Id, JpegPath, path, MovPath, Modification, AddId, LastUpdate),
        MFileFormat.Mov => new LocalFileInfo(Id, JpegPath, EpsPath, path, Modification, AddId, LastUpdate),
        _ => throw new InvalidOperationException()
    };
}
