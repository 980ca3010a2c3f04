/*
 * Models one archived item on the server as a set of up to three stored files, with a required
 * JPEG and optional MOV and EPS, plus its id, state, times, directory and archive flag. MFile is
 * built from a ModifyableFilesByExtension, and its constructor hands itself to that set, which
 * rewrites each file's name into a full path under the item's directory. Afterwards the set is
 * exposed read-only as FilesByExtension, with a back reference to its MFile. Lookups by format go
 * through one switch, and enumeration always yields JPEG, MOV, EPS in that order, skipping absent
 * ones.
 */
using System;
using System.Collections.Generic;

namespace TelbeZo.Core;

/// <summary>
/// Represents a Metapics file and details of it
/// </summary>
public class MFileBase
{
    /// <summary>
    /// File id (random id)
    /// </summary>
    public readonly string Id;
    /// <summary>
    /// State of file in server (via id, checked by method MethodGetIdsDiff)
    /// </summary>
    public readonly MFileState State;
    /// <summary>
    /// File modification times (not sure)
    /// </summary>
    public readonly ModificationTimes Modification;

    /// <summary>
    /// Absent modification times become a default ModificationTimes with all four values zero, so
    /// IsNewerThan can compare against it without a null check.
    /// </summary>
    public MFileBase(string iid, MFileState state, ModificationTimes? modificationtimes)
    {
        Id = iid;
        State = state;
        Modification = modificationtimes ?? new();
    }
}

public class MFile : MFileBase
{
    /// <summary>Files and extensions inside MFile</summary>
    public readonly FilesByExtension Files;
    /// <summary>Registered Date (not sure)</summary>
    public readonly long? Registered;
    /// <summary>Archive state</summary>
    public readonly bool IsArchived;

    /// <summary>
    /// Path where files are found (not sure)
    /// </summary>
    public readonly string Directory;
    /// <summary>
    /// Name of main file, if present (not sure why this exists in the first place)
    /// </summary>
    public readonly string MainFilePath;

    public MFile(string iid, MFileState state, ModifyableFilesByExtension files, long? registered, ModificationTimes? modificationtimes,
        string directory, bool isarchived, string mainfilepath) : base(iid, state, modificationtimes)
    {
        Files = files;
        Registered = registered;
        IsArchived = isarchived;
        Directory = directory;
        MainFilePath = mainfilepath;

        // Must stay after Directory and MainFilePath are assigned: SetParent reads both from this
        // object to build each file's path and would otherwise see null.
        files.SetParent(this);
    }

    /// <summary>
    /// Shortcut to filename of JPEG for MFile
    /// </summary>
    public string JpegPath => Files.Jpeg.FileName;

    public bool AddId;

    public class FilesByExtension
    {
        public readonly MFileType Jpeg;
        public readonly MFileType? Mov;
        public readonly MFileType? Eps;

        /// <summary>File parent of this</summary>
        public MFile File { get; protected set; }

        public FilesByExtension(MFileType jpeg, MFileType? mov = null, MFileType? eps = null)
        {
            Jpeg = jpeg;
            Mov = mov;
            Eps = eps;
        }

        /// <summary>
        /// Gets file type object for format
        /// </summary>
        /// <exception cref="ArgumentException">Throws exception if file has no such format</exception>
        public MFileType GetType(MFileFormat format)
        {
            // _GetType returns null for an absent optional format, and this method turns that null
            // into an ArgumentException; call HasFormat first to avoid it.
            MFileType? type = _GetType(format);
            if (type == null) throw new ArgumentException("Format not found on file");
            return type;
        }

        /// <summary>
        /// Looks for format on file
        /// </summary>
        /// <exception cref="InvalidOperationException">Throws exception if MFileType object is not a member of this instance</exception>
        public MFileFormat GetFormat(MFileType type)
        {
            // Matches by reference, not by value, so only the exact MFileType instances held here
            // are recognised; an equal copy throws InvalidOperationException.
            if (ReferenceEquals(type, Jpeg)) return MFileFormat.Jpeg;
            if (ReferenceEquals(type, Eps)) return MFileFormat.Eps;
            if (ReferenceEquals(type, Mov)) return MFileFormat.Mov;
            throw new InvalidOperationException();
        }

        /// <summary>
        /// An undefined MFileFormat value throws from _GetType instead of returning false.
        /// </summary>
        public bool HasFormat(MFileFormat format) => _GetType(format) != null;

        private MFileType? _GetType(MFileFormat format)
            => format switch
            {
                MFileFormat.Jpeg => Jpeg,
                MFileFormat.Mov => Mov,
                MFileFormat.Eps => Eps,
                _ => throw new ArgumentException("Invalid format", nameof(format))
            };

        /// <summary>
        /// Enumerates over formats present on file
        /// </summary>
        public IEnumerable<MFileFormat> GetFormats()
        {
            if (Jpeg != null) yield return MFileFormat.Jpeg;
            if (Mov != null) yield return MFileFormat.Mov;
            if (Eps != null) yield return MFileFormat.Eps;
        }
        /// <summary>
        /// Enumerates over types present on file
        /// </summary>
        /// <returns></returns>
        public IEnumerator<MFileType> GetEnumerator() => GetTypes().GetEnumerator();
        /// <summary>
        /// Enumerates over types present on file
        /// </summary>
        /// <returns></returns>
        public IEnumerable<MFileType> GetTypes()
        {
            // The order is fixed as JPEG, MOV, EPS. GetEnumerator delegates here, and that public
            // method lets foreach run directly over a FilesByExtension.
            if (Jpeg != null) yield return Jpeg;
            if (Mov != null) yield return Mov;
            if (Eps != null) yield return Eps;
        }
    }

    public class ModifyableFilesByExtension : FilesByExtension
    {
        public ModifyableFilesByExtension(ModifyableMFileType jpeg, ModifyableMFileType? mov = null, ModifyableMFileType? eps = null)
            : base(jpeg, mov, eps)
        {
        }

        public void SetParent(MFile file)
        {
            File = file;
            // Sets the back reference first, then rewrites every present file's name. The cast
            // cannot fail because this class's constructor only accepts ModifyableMFileType
            // instances.
            foreach (var type in GetTypes())
            {
                ((ModifyableMFileType)type).SetParent(file);
            }
        }
    }
}
