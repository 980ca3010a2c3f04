/*
 * Wraps a Syncer in a service that runs a loop on its own thread. Each pass checks the remote
 * state, downloads changed files and raises events, and the loop then waits a number of seconds
 * before the next pass. Handlers attached to the service's own events set that wait, so each
 * finished pass shapes the next delay. TaskTokenSource controls the loop's lifetime and
 * SyncTokenSource controls a single pass; IsServiceWorking and IsSyncing report whether each is
 * set and not cancelled. A manual sync sets a flag that the wait loop polls each second, or runs a
 * pass directly when no loop is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TelbeZo.Core {
    public class SyncService : IDisposable {
        private readonly Syncer Syncer;

        /// <summary>
        /// Every event starts with an empty handler, so it can be invoked without a null check.
        /// </summary>
        public event Action OnLoginError = () => { };
        public event Action<string> OnPathError = (e) => { };
        public event Action OnCheckStarted = () => { };
        public event Action<SyncState> OnFilesChecked = (e) => { };
        public event Action<SyncState> OnStartSync = (e) => { };
        public event Action<OperationResult<SyncState>> OnEndSync = (e) => { };

        private readonly WeakEventManager _CheckStartedWeakEvent = new();
        private readonly WeakEventManager<SyncState> _FilesCheckedWeakEvent = new();
        private readonly WeakEventManager<SyncState> _StartSyncWeakEvent = new();
        private readonly WeakEventManager<OperationResult<SyncState>> _EndSyncWeakEvent = new();

        public IReadOnlyWeakEventManager CheckStartedWeakEvent => _CheckStartedWeakEvent;
        public IReadOnlyWeakEventManager<SyncState> FilesCheckedWeakEvent => _FilesCheckedWeakEvent;
        public IReadOnlyWeakEventManager<SyncState> StartSyncWeakEvent => _StartSyncWeakEvent;
        public IReadOnlyWeakEventManager<OperationResult<SyncState>> EndSyncWeakEvent => _EndSyncWeakEvent;

        CancellationTokenSource TaskTokenSource;
        CancellationTokenSource SyncTokenSource;
        SyncState State;

        public bool IsServiceWorking => TaskTokenSource is not null && !TaskTokenSource.IsCancellationRequested;
        public bool IsSyncing => SyncTokenSource is not null && !SyncTokenSource.IsCancellationRequested;

        public IReadOnlyDictionary<string, LocalFileInfo> FilesInfo => Syncer.FilesInfo;

        public Mapping Mapping => Syncer.Mapping;
        public Bindable<bool> IsPaused => Syncer.IsPaused;
        /// <summary>
        /// The setting is in minutes and the loop waits in one-second steps, so a setting of 5
        /// gives 300.
        /// </summary>
        public int CheckInterval => SettingsStore.Settings.CheckInterval * 60;

        /// <summary>
        /// StartSync sets this flag, and the wait loop clears it when it cuts the wait short.
        /// </summary>
        bool DoSync;

        public static async Task<SyncService> Create(string sid, string userid, IStorage storage, CancellationToken token) {
            return new SyncService(await Syncer.Create(sid, userid, storage, token).ConfigureAwait(false));
        }

        private SyncService(Syncer syncer) {
            Syncer = syncer;

            Syncer.OnLoginError += () => OnLoginError();
            Syncer.OnPathError += (p) => OnPathError(p);

            // Each raise of a plain event is passed on to its weak-event manager, so weak
            // subscribers receive the same calls.
            OnCheckStarted += _CheckStartedWeakEvent.Invoke;
            OnFilesChecked += _FilesCheckedWeakEvent.Invoke;
            OnStartSync += _StartSyncWeakEvent.Invoke;
            OnEndSync += _EndSyncWeakEvent.Invoke;

            // When a mapping entry is updated with sync turned off, every file of the running pass
            // that belongs to that path has its own token cancelled. Nothing happens between
            // passes, when State is null, or when info is null.
            Mapping.UpdateEntryWeakEvent.Subscribe(this, (path, info) => {
                var state = State;
                if (state is null) return;
                if (info is null) return;
                if (info.Value.SyncEnabled) return;
                foreach (var f in state.Files) {
                    if (f.File.Directory == path) f.CancellationTokenSource.Cancel();
                }
            });
        }

        Thread CreateSyncThread(bool background, CancellationToken taskToken) => new(() => {
            var waitTime = CheckInterval;

            // These lambdas capture waitTime, so events raised inside SyncAsync change the delay
            // this loop uses after the pass.
            OnFilesChecked += (_) => waitTime = CheckInterval;
            // A success resets the wait to the full interval. A connection-level failure, which the
            // Api reports as a NetworkConnectionOperationError, or an HttpRequestException wrapping
            // a SocketException, retries after 5 seconds. Other failures keep the previous wait. A
            // TooManyDownloads error inside a successful pass adds 1800 seconds, so an interval of
            // 300 becomes 2100.
            OnEndSync += (s) => {
                if (s.Success) waitTime = CheckInterval;
                else if (IsConnectionError(s.Error)) waitTime = 5;

                if (s.Success) {
                    if (s.Result.Errors.Any(e => e?.Error is HttpOperationError { ErrorCode: HttpErrorCode.TooManyDownloads })) waitTime += 1800;
                }
            };

            while (true) {
                if (taskToken.IsCancellationRequested) return;
                try {
                    // Waiting with taskToken lets Stop end the loop, and all other exceptions are
                    // swallowed so the loop goes on.
                    SyncAsync().Wait(taskToken);
                } catch (OperationCanceledException) { break; }
                catch { }
                for (int i = 0; i < waitTime; i++) {
                    if (taskToken.IsCancellationRequested) return;
                    if (DoSync) {
                        DoSync = false;
                        break;
                    }
                    // The delay runs in one-second steps, so cancellation and DoSync are noticed
                    // within a second.
                    try { Task.Delay(1000, taskToken).Wait(taskToken); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }) { IsBackground = background };

        /// <summary>
        /// A failure to reach the server: the Api's NetworkConnectionOperationError, or an
        /// HttpRequestException wrapping a SocketException.
        /// </summary>
        public static bool IsConnectionError(OperationError error) =>
            error is NetworkConnectionOperationError or ExceptionOperationError { Exception: HttpRequestException { InnerException: SocketException } };

        /// <summary>
        /// The pass is skipped when paused, already syncing, without a root, or with no enabled
        /// mapping. In those cases no event is raised and the loop simply waits again.
        /// </summary>
        async Task SyncAsync() {
            if (IsPaused.Value) return;
            if (IsSyncing) return;
            if (!Mapping.RootSpecified) return;
            if (Mapping.All(x => !x.Value.SyncEnabled)) return;

            // The source is created before the first await, so IsSyncing turns true at once and
            // StopSync can cancel this pass.
            SyncTokenSource = new();
            var token = SyncTokenSource.Token;

            OnCheckStarted();

            OperationError? output = null;

            try {
                var s = await Syncer.GetStateToSync(token).ConfigureAwait(false);
                // A failed check is logged here, and finally then reports it through OnEndSync.
                if (!s) {
                    Logger.Log(ConsoleColor.Red, Localized.Sync.CheckError.With(s.Error!.Message), true, true);
                    output = s.Error;
                    return;
                }

                State = s.Result;

                InitConsoleOutput(State);

                OnFilesChecked(State);

                // With nothing to download, finally still raises OnEndSync with the empty state,
                // which resets the loop's wait.
                if (State.Files.Length == 0) return;

                OnStartSync(State);
                Logger.Log(Localized.Sync.SyncStarted.With(State.Files.Length, Helpers.ToReadableSize(State.DownloadSize!.Value)), false, true);
                await Syncer.Sync(State, token).ConfigureAwait(false);
                Logger.Log(Localized.Sync.SyncEnded.With(State.Files.Count(x => x.Status == SyncFileStatus.Success), Helpers.ToReadableSize(State.DownloadSize!.Value), State.Errors.Count), true, true);
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                output = new ExceptionOperationError(e);
            } finally {
                // OnEndSync takes an OperationResult, so both the error and the state convert to
                // it implicitly.
                if (output is not null) {
                    OnEndSync(output);
                } else if (State is not null) {
                    OnEndSync(State);
                }

                // Clearing these ends the pass: IsSyncing becomes false and the mapping handler
                // stops cancelling files.
                State = null;
                SyncTokenSource = null;
            }
        }

        /// <summary>
        /// Hooks console logging onto a state's per-file events. It is called on each new state
        /// before its files are downloaded.
        /// </summary>
        public static void InitConsoleOutput(SyncState state) {
            state.OnError += (f, e) => Logger.Log(ConsoleColor.Red, Localized.Sync.FileDownloadError.With(f.File.Id, f.FileName, e.Message), true, true);
            state.OnStartDownload += (f) => Logger.Log(ConsoleColor.Green, Localized.Sync.FileDownloadStarted.With(f.File.Id, f.FileName + " " + f.File.Id + " " + f.DownloadSize!.Value.ToString() + "b    (" + f.SyncReason + ")"), true, true);
            state.OnDownload += (f) => {
                if (f.Error is not null) Logger.Log(ConsoleColor.Red, Localized.Sync.FileDownloadError.With(f.File.Id, f.FileName, f.Error.Message), true, true);
                else Logger.Log(ConsoleColor.Blue, Localized.Sync.FileDownloadSuccess.With(f.File.Id, f.FileName), true, true);
            };
        }
        /// <summary>
        /// The call is ignored while a loop runs. A fresh token source per start ties the new loop
        /// to this Start.
        /// </summary>
        public void Start(bool background = true) {
            if (IsServiceWorking) return;

            TaskTokenSource = new();

            CreateSyncThread(background, TaskTokenSource.Token).Start();
            Logger.Log(Localized.Sync.ServiceStarted, true);
        }

        public void Stop() {
            // Cancelling the loop token stops the waiting and looping but does not cancel a pass
            // already running; StopSync does that.
            TaskTokenSource?.Cancel();
            TaskTokenSource = null;

            Logger.Log(Localized.Sync.ServiceStopped, true);
        }

        public void StartSync() {
            if (IsSyncing) return;

            // With a loop running, the flag ends its current wait early. Otherwise the pass runs
            // on the caller without being awaited.
            if (IsServiceWorking) DoSync = true;
            else SyncAsync();
        }

        public void StopSync() {
            var source = SyncTokenSource;
            if (source is null) return;

            source.Cancel();
        }

        public Task<OperationResult<MDirectory[]>> GetDirectories(CancellationToken token, bool archive = false) =>
            Syncer.GetDirectories(token, archive);

        public Task<OperationResult<string>> GenerateUniqueKey(CancellationToken token) =>
            Syncer.GenerateUniqueKey(token);

        bool disposed = false;
        /// <summary>
        /// Cancels the current pass and the loop, then disposes the storage if it is disposable.
        /// Any later call returns at once.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposed) return;
            disposed = true;
            if (!disposing) return;

            StopSync();
            Stop();

            (Syncer.Storage as IDisposable)?.Dispose();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
