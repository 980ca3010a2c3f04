/*
 * Keeps a per-user SQLite file that holds folder mappings and per-item file records, and turns
 * load, set and remove calls into SQL. Every operation goes through the private execute helpers,
 * which first call ReconnectIfNeeded. On first use that opens the one shared connection, creating
 * the directory, the file and the tables as needed. Writes go through UpdateOrInsert, which counts
 * rows with the key and then builds either an update or an insert from column and value pairs.
 * Readers map rows back to LocalFileInfo and Mapping values by column name, so the name constants
 * must match the table definitions.
 */
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace TelbeZo.Core;

public class DatabaseStorage : IStorage, IDisposable
{
  /// <summary>
  /// Table and column names used to build queries and to read rows; TryCreateTables spells the same
  /// names literally, so renaming one means changing both.
  /// </summary>
  private const string MappingTable = "Mapping";
  private const string FilesTable = "Files";

  private const string MappingRemotec = "remote";
  private const string MappingLocalc = "local";
  private const string MappingSyncc = "sync";
  private const string FilesIdc = "id";
  private const string FilesFilesc = "files";
  private const string FilesMetadatac = "metadata";
  private const string FilesPresencec = "presence";
  private const string FilesStatusc = "status";
  private const string FilesJpgPathc = "jpgPath";
  private const string FilesEpsPathc = "epsPath";
  private const string FilesMovPathc = "movPath";
  private const string FilesAddIdc = "addId";
  private const string FilesLastUpdatec = "lastUpdate";

  private readonly string FileName;
  private readonly SQLiteConnection Connection;

  /// <summary>
  /// The formats of one item are downloaded at once and each records the item, so the count and
  /// the insert of UpdateOrInsert run one writer at a time; otherwise both may insert.
  /// </summary>
  private readonly SemaphoreSlim WriteLock = new(1, 1);

  public DatabaseStorage(string username)
  {
    // The name is lowercased, so usernames that differ only in case share one database file.
    FileName = Path.Combine(SettingsStore.ConfigDirectory, username.ToLowerInvariant() + ".db");

    Connection = new SQLiteConnection($"Data Source={FileName};Version=3;");

    _ = ExecuteNonQuery("pragma optimize", CancellationToken.None);
  }

  #region Data loading

  public async Task<LocalFileInfo[]> LoadInfo(CancellationToken token)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);
    await using DbDataReader reader = await ExecuteQuery("select * from Files", token).ConfigureAwait(false);

    List<LocalFileInfo> output = [];

    while (await reader.ReadAsync(token).ConfigureAwait(false))
    {
      var iid = reader.GetString(FilesIdc);
      // The two optional paths may be null in the table, so they are checked and read as null
      // instead of going through GetString.
      string? epsPath = await reader.IsDBNullAsync(FilesEpsPathc, token).ConfigureAwait(false) ? null : reader.GetString(FilesEpsPathc);
      string? movPath = await reader.IsDBNullAsync(FilesMovPathc, token).ConfigureAwait(false) ? null : reader.GetString(FilesMovPathc);
      var jpgPath = reader.GetString(FilesJpgPathc);
      var mtime = ParseTimes(reader);
      // Rows that existed before the addId column was added hold its default of false.
      var addId = reader.GetBoolean(FilesAddIdc);
      // Stored as Unix milliseconds, so 1500 reads back as 1.5 seconds past the epoch; a null
      // column, the default for rows older than this column, gives a null lastUpdate.
      var lastUpdate = !reader.IsDBNull(FilesLastUpdatec) ? DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(FilesLastUpdatec)) : (DateTimeOffset?)null;

      LocalFileInfo info = new(iid, jpgPath, epsPath, movPath, mtime, addId, lastUpdate);
      output.Add(info);
    }

    return [.. output];
  }

  public async Task<Mapping> LoadMappings(CancellationToken token)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);
    await using DbDataReader reader = await ExecuteQuery("select * from Mapping", token).ConfigureAwait(false);

    Mapping mapping = [];

    while (await reader.ReadAsync(token).ConfigureAwait(false))
    {
      var remote = reader.GetString(MappingRemotec);

      // The remote path is both the key and the first DirInfo argument, so the two always agree.
      mapping.SetLocalDir(remote, new DirInfo(remote, reader.GetString(MappingLocalc), reader.GetBoolean(MappingSyncc)));
    }

    return mapping;
  }

  #endregion

  #region Data storing

  /// <summary>
  /// The four modification values are sent as text; the bigint columns' integer affinity makes
  /// SQLite store whole-number text as integers, which ParseTimes reads back with GetInt64. A null
  /// LastUpdate becomes a null column.
  /// </summary>
  public Task SetInfo(LocalFileInfo info, CancellationToken token)
    => UpdateOrInsert(FilesTable, FilesIdc, info.Id, token, (FilesFilesc, info.Modification.Files.ToString()), (FilesMetadatac, info.Modification.Metadata.ToString()), (FilesPresencec, info.Modification.Presence.ToString()), (FilesStatusc, info.Modification.Status.ToString()), (FilesJpgPathc, info.JpegPath), (FilesEpsPathc, info.EpsPath), (FilesMovPathc, info.MovPath), (FilesAddIdc, info.AddId), (FilesLastUpdatec, info.LastUpdate?.ToUnixTimeMilliseconds()));

  /// <summary>
  /// An id with no matching row deletes nothing and raises no error.
  /// </summary>
  public Task RemoveInfo(string iid, CancellationToken token)
    => ExecuteNonQuery($"delete from {FilesTable} where {FilesIdc}=@id", [new SQLiteParameter("id", iid)], token);

  public async Task SaveMapping(Mapping mapping, CancellationToken token)
  {
    // Clearing the table first means entries missing from the given mapping are gone afterwards,
    // and each saved entry meets no existing row.
    _ = await ExecuteNonQuery("delete from Mapping", token).ConfigureAwait(false);

    foreach (KeyValuePair<string, DirInfo> i in mapping)
      await UpdateOrInsert(MappingTable, MappingRemotec, i.Key, token, (MappingLocalc, i.Value.LocalPath), (MappingSyncc, i.Value.SyncEnabled)).ConfigureAwait(false);
  }

  private async Task UpdateOrInsert(string table, string column, string value, CancellationToken token, params (string, object?)[] values)
  {
    await WriteLock.WaitAsync(token).ConfigureAwait(false);
    try
    {
      await UpdateOrInsertUnlocked(table, column, value, token, values).ConfigureAwait(false);
    }
    finally
    {
      WriteLock.Release();
    }
  }

  private async Task UpdateOrInsertUnlocked(string table, string column, string value, CancellationToken token, params (string, object?)[] values)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);

    // Check if it's an update
    long count = await ExecuteScalarLong($"select count() from {table} where {column}=@column", [new SQLiteParameter("column", value)], token).ConfigureAwait(false);

    // In the insert branch the key is appended as one more pair, so its parameter is named after
    // the column instead of column as in the update.
    if (count != 0)
    {
      // It's an update
      _ = await ExecuteNonQuery($"update {table} set " + string.Join(',', values.Select(x => x.Item1 + "=@" + x.Item1)) + $" where {column}=@column", values.Select(x => new SQLiteParameter(x.Item1, x.Item2)).Append(new SQLiteParameter("column", value)), token).ConfigureAwait(false);
    }
    else
    {
      // It's an insert
      values = values.Append((column, value)).ToArray();
      // Combine columns and values
      _ = await ExecuteNonQuery($"insert into {table} (" + string.Join(',', values.Select(x => x.Item1)) + ") values (" + string.Join(',', values.Select(x => "@" + x.Item1)) + ")", values.Select(x => new SQLiteParameter(x.Item1, x.Item2)), token).ConfigureAwait(false);
    }
  }

  #endregion

  #region Utils

  /// <summary>
  /// Argument order must match the ModificationTimes constructor: files, metadata, presence,
  /// status.
  /// </summary>
  private static ModificationTimes ParseTimes(DbDataReader reader)
    => new(reader.GetInt64(FilesFilesc), reader.GetInt64(FilesMetadatac), reader.GetInt64(FilesPresencec), reader.GetInt64(FilesStatusc));

  private async ValueTask ReconnectIfNeeded(CancellationToken token)
  {
    // Any state other than Open, including closed or broken, leads to reopening.
    if (Connection.State == ConnectionState.Open)
      return;

    // GetFullPath resolves a relative file name so that its directory is known; CreateDirectory
    // does nothing when the directory exists.
    _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName))!);
    if (!File.Exists(FileName))
      SQLiteConnection.CreateFile(FileName);

    // The connection must be open before TryCreateTables, because its ExecuteNonQuery calls come
    // back here and must stop at the Open check.
    await Connection.OpenAsync(token).ConfigureAwait(false);

    await TryCreateTables(token).ConfigureAwait(false);
  }

  /// <summary>
  /// Runs on every open; create if not exists makes the first two steps harmless on an existing
  /// file.
  /// </summary>
  private async Task TryCreateTables(CancellationToken token)
  {
    // Create mapping table
    _ = await ExecuteNonQuery(@"create table if not exists Mapping (
                    remote  text    not null unique primary key,
                    local   text    not null,
                    sync    bool    not null default false
                )", token).ConfigureAwait(false);

    // Create files table
    _ = await ExecuteNonQuery(@"create table if not exists Files (
                    id          text    not null unique primary key,
                    files       bigint  not null default 0,
                    metadata    bigint  not null default 0,
                    presence    bigint  not null default 0,
                    status      bigint  not null default 0,

                    jpgPath     text             default null,
                    epsPath     text             default null,
                    movPath     text             default null
                )", token).ConfigureAwait(false);

    // Migration: Add field "addId"
    try
    {
      // Adding a column that already exists makes SQLite throw, so the empty catch lets this
      // migration run on every open; rows already present get false.
      _ = await ExecuteNonQuery(@"alter table Files add column addId boolean default false", token).ConfigureAwait(false);
    }
    catch { }

    // Migration: Add field "lastUpdate"
    try
    {
      // Same pattern; rows already present get null, which LoadInfo reads as no last update.
      _ = await ExecuteNonQuery(@"alter table Files add column lastUpdate bigint default null", token).ConfigureAwait(false);
    }
    catch { }
  }

  #endregion

  #region Execution

  private Task<int> ExecuteNonQuery(string command, CancellationToken token)
    => ExecuteNonQuery(command, [], token);

  private async Task<int> ExecuteNonQuery(string command, IEnumerable<DbParameter> parameters, CancellationToken token)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);
    await using SQLiteCommand cmd = new(command, Connection);

    foreach (DbParameter i in parameters)
      _ = cmd.Parameters.Add(i);

    return await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
  }

  private Task<DbDataReader> ExecuteQuery(string command, CancellationToken token)
    => ExecuteQuery(command, [], token);

  private async Task<DbDataReader> ExecuteQuery(string command, IEnumerable<DbParameter> parameters, CancellationToken token)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);
    await using SQLiteCommand cmd = new(command, Connection);

    foreach (DbParameter i in parameters)
      _ = cmd.Parameters.Add(i);

    return await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
  }

  /// <summary>
  /// Turns the first column of the first row into a long; any integer type is widened, and a null
  /// or non-integer result gives 0.
  /// </summary>
  public async Task<long> ExecuteScalarLong(string command, CancellationToken token)
  {
    object? result = await ExecuteScalar(command, token).ConfigureAwait(false);

    return result switch
    {
      byte v => v,
      sbyte v => v,
      short v => v,
      ushort v => v,
      int v => v,
      uint v => v,
      long v => v,
      ulong v => (long)v,
      _ => 0
    };
  }

  /// <summary>
  /// Same conversion with parameters; UpdateOrInsert relies on count() arriving as an integer type
  /// here.
  /// </summary>
  private async Task<long> ExecuteScalarLong(string command, IEnumerable<DbParameter> parameters, CancellationToken token)
  {
    object? result = await ExecuteScalar(command, parameters, token).ConfigureAwait(false);

    return result switch
    {
      byte v => v,
      sbyte v => v,
      short v => v,
      ushort v => v,
      int v => v,
      uint v => v,
      long v => v,
      ulong v => (long)v,
      _ => 0
    };
  }

  private Task<object?> ExecuteScalar(string command, CancellationToken token)
    => ExecuteScalar(command, [], token);

  private async Task<object?> ExecuteScalar(string command, IEnumerable<DbParameter> parameters, CancellationToken token)
  {
    await ReconnectIfNeeded(token).ConfigureAwait(false);
    await using SQLiteCommand cmd = new(command, Connection);

    foreach (DbParameter i in parameters)
      _ = cmd.Parameters.Add(i);

    return await cmd.ExecuteScalarAsync(token).ConfigureAwait(false);
  }

  #endregion

  #region Dispose

  private bool disposed;

  /// <summary>
  /// The flag makes repeated calls do nothing; with disposing false the connection is left
  /// untouched.
  /// </summary>
  private void Dispose(bool disposing)
  {
    if (disposed)
      return;

    disposed = true;

    if (!disposing)
      return;

    Connection.Dispose();
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  #endregion
}
