/*
 * Downloads remote files into local paths chosen by a Mapping and tracks what each file id has on
 * disk in a concurrent dictionary that IStorage persists. Create loads the mapping and the stored
 * file info before a Syncer exists. GetStateToSync lists remote directories, keeps the
 * sync-enabled ones, fetches full records for received files and keeps only those whose local copy
 * is missing or outdated. Sync then runs SyncFile for each entry through the throttled WhenAll.
 * Each finished download updates the dictionary and storage, and any mapping change is saved as
 * soon as the Mapping reports it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TelbeZo.Core
{
    public class Syncer
    {
        /// <summary>
        /// Passed to WhenAll by Sync as the semaphore size that limits how many file downloads run
        /// together.
        /// </summary>
        public const int SyncConnectionLimit = 2;

        private readonly Api Api = new Api();

        private readonly string SessionId;
        private readonly string UserId;

        public readonly IStorage Storage;
        public readonly Mapping Mapping;

        /// <summary>
        /// Keyed by remote file id. It is filled from storage and also written by GetPath and
        /// SyncFile while a sync runs.
        /// </summary>
        private readonly ConcurrentDictionary<string, LocalFileInfo> Info;
        /// <summary>
        /// A live read-only view of Info, not a snapshot, so readers see entries added during a
        /// sync.
        /// </summary>
        public IReadOnlyDictionary<string, LocalFileInfo> FilesInfo => Info;

        public event Action OnLoginError = delegate { };
        public event Action<string> OnPathError = delegate { };

        /// <summary>
        /// Polled by CopyToAsync between reads. While it is true, a download waits in 100 ms steps
        /// instead of reading.
        /// </summary>
        public readonly Bindable<bool> IsPaused = new Bindable<bool>(false);

        private Syncer(string sid, string userid, IStorage storage, Mapping mapping, Dictionary<string, LocalFileInfo> modifs)
        {
            SessionId = sid;
            UserId = userid;
            Storage = storage;
            Mapping = mapping;
            // Copies the loaded entries into the concurrent dictionary so that downloads running
            // in parallel can update it.
            Info = new(modifs);

            Api.OnLoginError += () => OnLoginError();
            // Every mapping change is written back right away, with no cancellation token.
            mapping.OnUpdate += () => storage.SaveMapping(mapping, default);
        }

        /// <summary>
        /// Loads the mapping, then the file info. ToDictionary throws if storage returns two
        /// entries with the same Id.
        /// </summary>
        public static async Task<Syncer> Create(string sid, string userid, IStorage storage, CancellationToken token)
        {
            var mapping = await storage.LoadMappings(token).ConfigureAwait(false);
            var f = await storage.LoadInfo(token).ConfigureAwait(false);
            return new Syncer(sid, userid, storage, mapping, f.ToDictionary(x => x.Id, x => x));
        }

        /// <summary>
        /// Returns the first failed step's error instead of throwing. Only TaskCanceledException
        /// escapes; every other exception is wrapped in an ExceptionOperationError.
        /// </summary>
        public async Task<OperationResult<SyncState>> GetStateToSync(CancellationToken token)
        {
            try
            {
                var dirs = await GetDirectories(token).ConfigureAwait(false);
                if (!dirs) return dirs.Error;

                var sfiles = await GetFilesToSync(dirs.Result, token).ConfigureAwait(false);
                if (!sfiles) return sfiles.Error;

                return new SyncState(sfiles.Result, dirs.Result.ToImmutableArray());
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                return new ExceptionOperationError(e);
            }
        }

        /// <summary>
        /// Each SyncFile catches its own exceptions, so the returned task finishes once every file
        /// has been handled.
        /// </summary>
        public Task Sync(SyncState state, CancellationToken token)
            => WhenAll(SyncConnectionLimit, state.Files.Select(x => SyncFile(x, state, token)));

        /// <summary>
        /// Waits on the semaphore after each element is taken from the sequence. A continuation
        /// releases the slot when that task ends, whether it succeeds or fails. The sequence is
        /// lazy, so the next element is only pulled once the wait for a slot has returned.
        /// </summary>
        public static async Task WhenAll(int limit, IEnumerable<Task> tasks)
        {
            var added = new List<Task>();
            using (var throttler = new SemaphoreSlim(Math.Max(1, limit)))
            {
                foreach (var task in tasks)
                {
                    await throttler.WaitAsync().ConfigureAwait(false);
                    // The continuation runs even when the task faults, so a slot is never lost.
                    // Because WhenAll awaits the continuations, a task's fault is not rethrown
                    // here.
                    added.Add(task.ContinueWith(_ => throttler.Release()));
                }

                await Task.WhenAll(added).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same throttling as the non-generic overload, but each task is awaited inside Task.Run
        /// and released in finally, so its result or exception carries through. Results come back
        /// in sequence order.
        /// </summary>
        public static async Task<TResult[]> WhenAll<TResult>(int limit, IEnumerable<Task<TResult>> tasks)
        {
            var added = new List<Task<TResult>>();
            using var throttler = new SemaphoreSlim(Math.Max(1, limit));
            foreach (var task in tasks)
            {
                await throttler.WaitAsync().ConfigureAwait(false);
                added.Add(Task.Run(async () =>
                {
                    try
                    {
                        return await task.ConfigureAwait(false);
                    }
                    finally
                    {
                        throttler.Release();
                    }
                }));
            }

            return await Task.WhenAll(added).ConfigureAwait(false);
        }

        private async Task<OperationResult<ImmutableArray<SyncFile>>> GetFilesToSync(IReadOnlyCollection<MDirectory> dirs, CancellationToken token)
        {
            // A bad path is reported through OnPathError, and only directories whose paths have
            // invalid characters are removed. The sync goes on with the rest.
            var invalid = Mapping.GetInvalidPath(dirs);
            if (invalid != null)
            {
                OnPathError(invalid);
                dirs = dirs.Where(x => !Mapping.HasInvalidPathChars(x.Path)).ToArray();
            }

            // A directory is kept only when the nearest mapped directory above it has sync
            // enabled.
            dirs = dirs.Where(x => Mapping.GetClosestDir(x.Path).SyncEnabled).ToArray();

            // Each directory listing is obtained by blocking on GetDirectoryContent inside a
            // background task.
            var results = await Task.Run(() => dirs.Select(x => GetDirectoryContent(x.Path, token).Result)).ConfigureAwait(false);
            // OperationResult is a struct, so it is cast to nullable here. That lets "no failure
            // found" come back as null instead of as a default value.
            var firstError = results.Cast<OperationResult<MFileBase[]>?>().FirstOrDefault(x => !x.Value.Success);
            if (firstError.HasValue) return firstError.Value.Error;

            // Only entries in the Received state go on to the batch GetFiles request for full
            // records.
            var filesResult = await GetFiles(results.SelectMany(x => x.Result).Where(x => x.State == MFileState.Received).Select(x => x.Id).ToArray(), token).ConfigureAwait(false);
            if (!filesResult) return filesResult.Error;

            invalid = Mapping.GetInvalidPath(filesResult.Result);
            if (invalid != null) OnPathError(invalid);

            return FilterFilesToSync(filesResult.Result);
        }

        /// <summary>
        /// Turns remote records into one SyncFile per format that needs downloading. It skips
        /// archived files and copies each file's stored AddId flag from Info.
        /// </summary>
        public ImmutableArray<SyncFile> FilterFilesToSync(IEnumerable<MFile> files)
        {
            var notArchived = files
                .Where(x => !x.IsArchived)
                .Select(file =>
                {
                    if (Info.TryGetValue(file.Id, out var i))
                        file.AddId = i.AddId;

                    return file;
                }).ToArray();

            // When DownloadDuplicates is on, a file with no stored info is flagged AddId if
            // another file in this batch, or another stored entry, already uses one of its file
            // names for the same format. The flag makes its local names get an id suffix.
            IEnumerable<SyncFile> res = (!SettingsStore.Settings.DownloadDuplicates ? notArchived : notArchived.Select(file =>
            {
                if (Info.TryGetValue(file.Id, out var i))
                {
                    file.AddId = i.AddId;
                    return file;
                }

                foreach (var type in file.Files)
                {
                    var format = file.Files.GetFormat(type);

                    if (notArchived.Any(x => x != file && x.Files.HasFormat(format) && x.Files.GetType(format).FileName == type.FileName)
                        || Info.Values.Any(x => x.Id != file.Id && x.HasPath(format) && x.GetPath(format) == type.FileName))
                    {
                        file.AddId = true;
                        return file;
                    }
                }

                return file;
            }))
                .SelectMany(file => file.Files.GetTypes()
                    .Where(x => x.Location != null).Where(x => !Mapping.HasInvalidPathChars(x.FileName))
                    .Select(x => (x, GetPath(file, x)))
                    .Where(x => x.Item2 != null).Select(x => ((MFileType Item1, string Item2))x)
                    .Select(x => new SyncFile(file, file.Files.GetFormat(x.Item1), x.Item2, SyncFileStatus.Waiting)));

            // When duplicates are not downloaded, a file is dropped if a different stored id
            // already owns its JpegPath and more than one non-archived file shares that path. For
            // example, two remote files both named a.jpg, with a.jpg stored under the other id,
            // means this one is skipped.
            return (SettingsStore.Settings.DownloadDuplicates ? res : res.Where(file =>
            {
                // On no match, FirstOrDefault gives a default pair whose Key is null, which the
                // next line treats as "no local owner".
                var local = Info.FirstOrDefault(x => x.Value.JpegPath == file.File.JpegPath);
                if (local.Key == null || local.Key == file.File.Id) return true;

                if (notArchived.Count(x => x.JpegPath == file.File.JpegPath) == 1) return true;

                return false;
            })).ToImmutableArray();
        }

        /// <summary>
        /// Inserts the id before the extension, so "photo.jpg" with id "42" becomes "photo_42.jpg".
        /// A name with no extension simply gets "_42" appended.
        /// </summary>
        private static string AddId(string filename, string id)
        {
            var e = Path.GetExtension(filename);
            return filename[..^e.Length] + "_" + id + e;
        }

        private async Task SyncFile(SyncFile sfile, SyncState state, CancellationToken token)
        {
            try
            {
                // Linking the tokens lets either the whole sync or just this file be cancelled.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, sfile.CancellationTokenSource.Token);
                token = linked.Token;

                var file = sfile.File;
                if (token.IsCancellationRequested || !Mapping.GetClosestDir(sfile.FileName).SyncEnabled)
                {
                    sfile.DownloadSize.Value = 0;
                    return;
                }

                state.SetSyncStarted(sfile);

                var fullPath = sfile.FileName;
                // A path stored for this format takes precedence over the path in the SyncFile.
                if (Info.TryGetValue(sfile.File.Id, out var i))
                {
                    var inpath = i.GetPath(sfile.Format);
                    if (inpath != null)
                        fullPath = inpath;
                }

                var localPath = Mapping[fullPath];
                if (localPath == null)
                {
                    state.AddError(sfile, new LocalizedOperationError(Localized.Sync.InvalidPath));
                    return;
                }

                // With MovRemap.All, a .mov target is written as .mp4. GetPath does the same, so
                // the sync check looks at the name that was written.
                if (localPath.EndsWith(".mov") && SettingsStore.Settings.MapMovToMp4 == MovRemap.All)
                    localPath = localPath[..^"mov".Length] + "mp4";

                if (sfile.File.AddId || (i != null && i.AddId))
                    localPath = AddId(localPath, sfile.File.Id);

                OperationError err = null;
                // Up to three attempts. The first two log their exceptions and retry unless
                // cancellation was requested, and an exception on the third goes to the outer
                // handlers.
                for (int j = 0; j < 3; j++)
                {
                    try
                    {
                        var offset = 0L;
                        // On a retry, the download resumes 10 MiB before the end of the partial
                        // file. A 25 MiB partial resumes at 15 MiB, while a 4 MiB partial starts
                        // again at 0.
                        if (j != 0 && File.Exists(localPath))
                            offset = Math.Max(0, new FileInfo(localPath).Length - 10L * 1024 * 1024);

                        var data = await GetDownloadFileStreamLength(file, sfile.Format, offset, token).ConfigureAwait(false);
                        if (!data)
                        {
                            // A MetadataWriteError is treated as nothing to download rather than
                            // as a failure.
                            if (data.Error is HttpOperationError { ErrorCode: HttpErrorCode.MetadataWriteError })
                            {
                                sfile.DownloadSize.Value = 0;
                                return;
                            }

                            state.AddError(sfile, data.Error);
                            return;
                        }
                        else if (data.Result == null)
                        {
                            state.AddError(sfile, new LocalizedOperationError(Localized.Sync.CouldNotGetUrl));
                            return;
                        }
                        sfile.DownloadSize.Value = data.Result.Value.Item2;
                        using var stream = data.Result.Value.Item1;

                        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                        using (var writer = File.OpenWrite(localPath))
                        {
                            // Truncating to the offset drops any bytes past it, so the resumed
                            // data replaces them.
                            writer.SetLength(offset);
                            writer.Seek(offset, SeekOrigin.Begin);
                            err = await CopyToAsync(stream, writer, state, sfile, token).ConfigureAwait(false);
                        }

                        break;
                    }
                    catch (Exception e) when (j != 2 && !token.IsCancellationRequested)
                    {
                        Logger.Log($"({j + 1}/3) Got an error, trying to redownload {sfile.FileName}{Environment.NewLine}{e}", true, true);
                    }

                    if (token.IsCancellationRequested)
                        return;
                }

                // A non-null err means the server sent a JSON error body in place of file content.
                if (err != null)
                {
                    sfile.Progress.Value = 0;
                    File.Delete(localPath);

                    state.AddError(sfile, err);

                    Logger.Log("Got a server error, waiting 1 min...", false, true);
                    // This wait ignores the token and keeps the file's throttling slot until it
                    // ends.
                    await Task.Delay(60_000).ConfigureAwait(false);
                    return;
                }

                // The record stores every format path and the current time. GetPath reads it later
                // to decide whether this file is already in sync.
                Info[file.Id] = i = new LocalFileInfo(file.Id, file.JpegPath, file.Files.Eps?.FileName, file.Files.Mov?.FileName, file.Modification, file.AddId, DateTimeOffset.Now);
                // With MovRemap.OnlyExisting, if an .mp4 already next to the downloaded .mov is
                // byte-identical to it, the record switches to the .mp4 name and the .mov is
                // deleted.
                if (file.Files.Mov != null && localPath.EndsWith(".mov") && SettingsStore.Settings.MapMovToMp4 == MovRemap.OnlyExisting)
                {
                    var dir = Path.GetDirectoryName(localPath);
                    var mov = Path.Combine(dir, Path.GetFileNameWithoutExtension(file.Files.Mov.FileName[1..]) + ".mp4");
                    var movd = Path.Combine(dir, Path.GetFileName(file.Files.Mov.FileName));

                    if (AreFilesEqual(movd, mov))
                    {
                        i = Info[file.Id];
                        Info[file.Id] = i = new LocalFileInfo(i.Id, i.JpegPath, i.EpsPath, file.Files.Mov.FileName[..^"mov".Length] + "mp4", i.Modification, i.AddId, DateTimeOffset.Now);
                        File.Delete(movd);
                    }
                }

                await Storage.SetInfo(i, token).ConfigureAwait(false);
                state.SetSyncCompleted(sfile);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // Cancellation resets both progress values, so the file shows no partial transfer.
                sfile.Progress.Value = sfile.DownloadSize.Value = 0;
            }
            catch (Exception e) when (e is SocketException || e is HttpRequestException)
            {
                state.AddError(sfile, new NetworkConnectionOperationError());
            }
            catch (Exception e)
            {
                state.AddError(sfile, new ExceptionOperationError(e));
            }
        }

        /// <summary>
        /// Copies the download in chunks and returns null on success or an error parsed from a JSON
        /// body. Cancellation is checked between reads, and each read has its own 60 second
        /// timeout.
        /// </summary>
        private async Task<OperationError> CopyToAsync(Stream from, Stream to, SyncState state, SyncFile sfile, CancellationToken token)
        {
            var first = true;
            var success = true;
            long read = 0;

            var buffer = new byte[32 * 1024 - 1];
            while (true)
            {
                if (token.IsCancellationRequested) throw new TaskCanceledException();
                if (IsPaused.Value)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    continue;
                }

                using var source = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var r = await from.ReadAsync(buffer, 0, buffer.Length, source.Token).ConfigureAwait(false);
                if (r == 0) break;

                if (first)
                {
                    first = false;
                    // If the very first byte is '{', the whole response is read as a JSON error.
                    // Later writes go to a memory stream instead of the file, and progress still
                    // counts those bytes.
                    if (buffer[0] == '{')
                    {
                        to = new MemoryStream();
                        success = false;
                    }
                }

                await to.WriteAsync(buffer, 0, r).ConfigureAwait(false);
                sfile.Progress.Value = read += r;
            }

            if (!success)
            {
                try
                {
                    to.Seek(0, SeekOrigin.Begin);
                    var jt = JObject.Parse(await new StreamReader(to).ReadToEndAsync().ConfigureAwait(false));
                    var errorcode = jt["errorcode"]?.Value<int>();
                    var errormessage = jt["errormessage"]?.Value<string>();
                    // If either field is missing, or parsing fails below, the result falls back to
                    // a generic server error.
                    if (errorcode == null || errormessage == null)
                        return new LocalizedOperationError(Localized.General.ServerError);

                    return new HttpOperationError(errorcode.Value, System.Net.HttpStatusCode.OK, errormessage);
                }
                catch
                {
                    return new LocalizedOperationError(Localized.General.ServerError);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the local copy is up to date or the path has no local mapping. Any
        /// other value is a reason to download; callers only check it against null.
        /// </summary>
        private string GetPath(MFile file, MFileType type)
        {
            var format = file.Files.GetFormat(type);
            var isJpeg = format == MFileFormat.Jpeg;

            if (!Info.TryGetValue(file.Id, out var i))
            {
                // A JPEG with no stored entry always needs downloading. For other formats, an
                // entry is created from the remote record with no sync time, and the checks go on.
                if (isJpeg) return "Database entry was not found";

                Info[file.Id] = i = new LocalFileInfo(file.Id, file.JpegPath, file.Files.Eps?.FileName, file.Files.Mov?.FileName, file.Modification, file.AddId, null);
            }

            var path = i.GetPath(format);
            if (path == null) return $"{format} path is null in database entry";

            var localpath = Mapping[path];
            if (localpath == null) return null;

            if (localpath.EndsWith(".mov") && SettingsStore.Settings.MapMovToMp4 == MovRemap.All)
                localpath = localpath[..^"mov".Length] + "mp4";

            if (file.AddId)
                localpath = AddId(localpath, file.Id);

            // If the remote name differs from the stored one, an existing local file is moved to
            // the new mapped location, unless a file is already there. The entry is then updated
            // and saved, blocking until storage finishes.
            if (type.FileName != path)
            {
                var rpath = Mapping[type.FileName];
                if (rpath == null) return "Remote path is somehow null";

                // If we changed the filename, we need to move the file and update info.
                if (File.Exists(localpath) && !File.Exists(rpath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(rpath));
                    File.Move(localpath, rpath);
                }

                Info[file.Id] = i = i.WithPath(format, type.FileName);
                Storage.SetInfo(i, default).ConfigureAwait(false).GetAwaiter().GetResult();

                localpath = rpath;
            }


            if (!File.Exists(localpath)) return $"File {localpath} doesn't exists";

            // JPEGs count as current unless the remote modification is newer than the stored one,
            // while other formats are compared by local and remote size.
            if (format == MFileFormat.Jpeg)
            {
                if (file.Modification.IsNewerThan(i.Modification)) return "Remote file modification times are newer";

                return null;
            }

            if (type.Size != new FileInfo(localpath).Length) return "Remote and local file sizes don't match";
            return null;
        }

        /// <summary>
        /// Checks existence and length first. It then compares the files in 255-byte chunks, opened
        /// with sharing so that files open elsewhere can still be read.
        /// </summary>
        internal static bool AreFilesEqual(string path1, string path2)
        {
            if (!File.Exists(path1)) return false;
            if (!File.Exists(path2)) return false;
            if (new FileInfo(path1).Length != new FileInfo(path2).Length) return false;

            using var first = File.Open(path1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var second = File.Open(path2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> firstBuffer = stackalloc byte[255];
            Span<byte> secondBuffer = stackalloc byte[255];
            while (true)
            {
                var firstRead = first.Read(firstBuffer);
                var secondRead = second.Read(secondBuffer);
                if (firstRead == 0 && secondRead == 0) return true;
                if (firstRead != secondRead) return false;
                if (!firstBuffer.SequenceEqual(secondBuffer)) return false;
            }
        }

        #region Api

        /// <summary>
        /// These wrappers pass the session id to Api, and GetDirectories also passes the user id.
        /// </summary>
        public Task<OperationResult<(Stream stream, long length)?>> GetDownloadFileStreamLength(MFile file, MFileFormat format, long offset, CancellationToken token)
            => Api.GetDownloadFileStreamLength(SessionId, file, format, offset, token);
        public Task<OperationResult<MFile>> GetFile(string iid, CancellationToken token)
            => Api.GetFile(SessionId, iid, token);
        public Task<OperationResult<MFile[]>> GetFiles(IReadOnlyList<string> iids, CancellationToken token)
            => Api.GetFiles(SessionId, iids, token);
        public Task<OperationResult<MFileBase[]>> GetDirectoryContent(string path, CancellationToken token)
            => Api.GetDirectoryContent(SessionId, path, token);
        public Task<OperationResult<MDirectory[]>> GetDirectories(CancellationToken token, bool archive = false)
            => Api.GetDirectories(SessionId, UserId, token, archive);

        public Task<OperationResult<string>> GenerateUniqueKey(CancellationToken token) => Api.GenerateUniqueKey(SessionId, token);

        #endregion
    }
}
