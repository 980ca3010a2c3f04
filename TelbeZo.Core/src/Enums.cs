/*
 * The enumerations shared by the remote model, the sync loop and the settings.
 */
namespace TelbeZo.Core;

public enum MFileFormat
{
    Jpeg,
    Eps,
    Mov,
}

/// <summary>
/// State of an item on the server; only received items are synced.
/// </summary>
public enum MFileState
{
    Uploading,
    Processing,
    Received,
    Deleted,
}

public enum SyncFileStatus
{
    Waiting,
    InProgress,
    Success,
    Error,
}

/// <summary>
/// The errorcode values of the server's error JSON.
/// </summary>
public enum HttpErrorCode
{
    SidExpired = 2,
    TooManyDownloads = 3,
    MetadataWriteError = 4,
}

public enum MovRemap
{
    None,
    OnlyExisting,
    All,
}

public enum LogLevel
{
    None,
    Basic,
    All,
}

/// <summary>
/// External sign-in providers, offered after email and password.
/// </summary>
public enum LoginType
{
    Google,
    Yandex,
}
