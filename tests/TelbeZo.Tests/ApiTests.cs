/*
 * The Api against the stand-in server, one test a call that the jobs use, and the console jobs
 * that need the server: sync passes through SyncService, the commands on a real service and the
 * console program itself on an expired session.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using TelbeZo.Core;
using TelbeZo.Core.Commands;

namespace TelbeZo.Tests;

/// <summary>
/// Every test runs against the server that TestEnvironment provides. WriteRemote puts files into a
/// user's remote tree and SignIn hands back a ready session. xUnit builds a new instance for each
/// test, so the constructor rewrites alice's files every time. The sync tests drive a SyncService
/// through Pass, which starts one pass and waits until both OnEndSync has fired and IsSyncing is
/// false. Tests that change the shared SettingsStore put the old value back in a finally block,
/// because every test reads the same settings.
/// </summary>
public class ApiTests
{
    private readonly Api Api = new();

    public ApiTests()
    {
        // The value is thrown away; only the read matters here, and it comes before any file is
        // written.
        _ = TestEnvironment.ServerUrl;
        // This gives /Photos one item with two formats, x.jpg and x.eps, and gives the root one
        // item, top.jpg.
        TestEnvironment.WriteRemote("alice", "/Photos/x.jpg", "JPEG of x");
        TestEnvironment.WriteRemote("alice", "/Photos/x.eps", "EPS of x");
        TestEnvironment.WriteRemote("alice", "/top.jpg", "top");
    }

    [Fact]
    public async Task SignInRightAndWrong()
    {
        var right = await Api.AuthenticateAsync("alice@example.com", TestEnvironment.Password, default, "#compatibility", "#compatibility");
        Assert.True(right.Success);
        Assert.Equal("alice", right.Result.Username);
        Assert.False(string.IsNullOrEmpty(right.Result.SessionId));

        var wrong = await Api.AuthenticateAsync("alice@example.com", "nope", default, "#compatibility", "#compatibility");
        var error = Assert.IsType<HttpOperationError>(wrong.Error);
        // A wrong password still comes back as HTTP 200. LoginWindow relies on this when it maps a
        // status-OK error to wrong credentials.
        Assert.Equal(HttpStatusCode.OK, error.StatusCode);
    }

    [Fact]
    public async Task ExternalSignInCompletesThroughItsLink()
    {
        var link = await Api.GetExternalAuthLink(LoginType.Google, default);
        // The sign-in task stays pending until someone opens the link.
        Assert.False(link.Result.Item2.Task.IsCompleted);

        using var browser = new HttpClient();
        // This client plays the part of the browser that would follow the link.
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(link.Result.Item1)).StatusCode);

        // The 10 second limit turns a task that never completes into a failure instead of a hang.
        var result = await link.Result.Item2.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("alice", result.Result.Username);

        // Asks for a provider that the server is expected to reject. The result is tested through
        // its bool conversion.
        Assert.False(await Api.GetExternalAuthLink(LoginType.Yandex, default));
    }

    [Fact]
    public async Task DirectoriesContentAndFiles()
    {
        var login = TestEnvironment.SignIn("alice");

        var dirs = (await Api.GetDirectories(login.SessionId, login.UserId, default)).Result;
        var photos = Assert.Single(dirs, x => x.Path == "/Photos");
        // Two files, x.jpg and x.eps. Their sizes add up as 9 + 8 = 17 bytes, the length of both
        // contents joined.
        Assert.Equal(2, photos.TotalFiles);
        Assert.Equal("JPEG of xEPS of x".Length, photos.TotalSize);
        // The root is listed as a directory too; it holds top.jpg.
        Assert.Contains(dirs, x => x.Path == "/");

        var content = (await Api.GetDirectoryContent(login.SessionId, "/Photos", default)).Result;
        // Only the .jpg makes an item. The .eps is a second format of that same item, so the
        // folder has one item.
        var item = Assert.Single(content);
        Assert.Equal(MFileState.Received, item.State);

        var file = Assert.Single((await Api.GetFiles(login.SessionId, [item.Id], default)).Result);
        Assert.Equal("/Photos/x.jpg", file.JpegPath);
        Assert.Equal("/Photos/x.eps", file.Files.Eps!.FileName);
        Assert.Null(file.Files.Mov);
        Assert.Equal("EPS of x".Length, file.Files.Eps.Size);

        var single = (await Api.GetFile(login.SessionId, item.Id, default)).Result;
        // GetFile and GetFiles must report the same modification time for the same item.
        Assert.Equal(file.Modification.Files, single.Modification.Files);

        // Editing a file makes its item newer.
        File.SetLastWriteTimeUtc(Path.Combine(TestEnvironment.Data, "alice", "Photos", "x.eps"), DateTime.UtcNow.AddMinutes(5));
        var edited = (await Api.GetFile(login.SessionId, item.Id, default)).Result;
        Assert.True(edited.Modification.IsNewerThan(file.Modification));
    }

    [Fact]
    public async Task DownloadFromAnOffset()
    {
        var login = TestEnvironment.SignIn("alice");
        var item = (await Api.GetDirectoryContent(login.SessionId, "/Photos", default)).Result[0];
        var file = (await Api.GetFile(login.SessionId, item.Id, default)).Result;

        // Starting at offset 5 in "JPEG of x", which is 9 bytes long, leaves 9 - 5 = 4 bytes, "of
        // x".
        var download = (await Api.GetDownloadFileStreamLength(login.SessionId, file, MFileFormat.Jpeg, 5, default)).Result!.Value;
        Assert.Equal(4, download.length);
        Assert.Equal("of x", await new StreamReader(download.stream).ReadToEndAsync());
    }

    [Fact]
    public async Task ExpiredSessionRaisesOnLoginError()
    {
        var raised = 0;
        Api.OnLoginError += () => raised++;

        var result = await Api.GetDirectories("forgotten", "u-alice", default);
        Assert.Equal(HttpErrorCode.SidExpired, Assert.IsType<HttpOperationError>(result.Error).ErrorCode);
        // An unknown session raises OnLoginError exactly once.
        Assert.Equal(1, raised);

        var login = TestEnvironment.SignIn("alice");
        Assert.False(string.IsNullOrEmpty((await Api.GenerateUniqueKey(login.SessionId, default)).Result));
        // A successful call leaves the count at 1; only failed sessions raise the event.
        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task NoServerIsANetworkErrorThatTheLoopRetriesAfterFiveSeconds()
    {
        // The session values are fake because no request is expected to succeed. A fresh database
        // name keeps records from earlier runs out of this test.
        using var service = await SyncService.Create("sid", "uid", new DatabaseStorage("retry-" + Guid.NewGuid().ToString("N")), default);
        service.Mapping["/"] = TestEnvironment.NewFolder("retry");
        service.Mapping.SetSyncState("/", true);
        var checks = 0;
        service.OnCheckStarted += () => checks++;
        var url = SettingsStore.Settings.ApiUrl;
        try
        {
            // Nothing listens on port 1, so requests fail to connect instead of getting an answer.
            SettingsStore.Settings.ApiUrl = "http://127.0.0.1:1/";
            Assert.IsType<NetworkConnectionOperationError>((await Api.GenerateUniqueKey("sid", default)).Error);

            // The check interval is 5 minutes; a pass without a connection is tried again in 5 seconds.
            service.Start();
            // Two checks in 8 seconds means one at start and one retry about 5 seconds later, with
            // 3 seconds to spare.
            Assert.True(SpinWait.SpinUntil(() => checks >= 2, 8000));
        }
        finally
        {
            service.Stop();
            // ApiUrl is shared by every test, so it is restored even when an assertion fails.
            SettingsStore.Settings.ApiUrl = url;
        }
    }

    [Fact]
    public async Task SyncPassDownloadsTheTreeThenNothing()
    {
        TestEnvironment.WriteRemote("bob", "/a.jpg", "JPEG a");
        TestEnvironment.WriteRemote("bob", "/Clips/c.jpg", "JPEG c");
        TestEnvironment.WriteRemote("bob", "/Clips/c.mov", "MOV c");
        // The colon in the folder name makes this the path that the service reports through
        // OnPathError.
        TestEnvironment.WriteRemote("bob", "/Bad:Dir/d.jpg", "JPEG d");
        var login = TestEnvironment.SignIn("bob");
        var local = TestEnvironment.NewFolder("sync");

        using var service = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage("bob"), default);
        var pathErrors = new List<string>();
        service.OnPathError += pathErrors.Add;
        service.Mapping["/"] = local;
        service.Mapping.SetSyncState("/", true);

        var first = await Pass(service);
        // The three successes are a.jpg, c.jpg and c.mov. Nothing is fetched from the folder with
        // the colon.
        Assert.Equal(3, first.Files.Count(x => x.Status == SyncFileStatus.Success));
        Assert.Equal("JPEG a", File.ReadAllText(Path.Combine(local, "a.jpg")));
        Assert.Equal("MOV c", File.ReadAllText(Path.Combine(local, "Clips", "c.mov")));
        Assert.False(Directory.Exists(Path.Combine(local, "Bad:Dir")));
        Assert.Contains("/Bad:Dir", pathErrors);

        // Nothing has changed since the first pass, so the second pass has no files.
        Assert.Empty((await Pass(service)).Files);

        TestEnvironment.WriteRemote("bob", "/a.jpg", "new");
        // The write time is pushed a minute ahead so the server reports a.jpg as newer than what
        // was downloaded.
        File.SetLastWriteTimeUtc(Path.Combine(TestEnvironment.Data, "bob", "a.jpg"), DateTime.UtcNow.AddMinutes(1));
        // With /Clips turned off, the new e.jpg must not be fetched. That leaves only /a.jpg in
        // the third pass.
        service.Mapping.SetSyncState("/Clips", false);
        TestEnvironment.WriteRemote("bob", "/Clips/e.jpg", "JPEG e");
        var third = await Pass(service);
        Assert.Equal(["/a.jpg"], third.Files.Select(x => x.FileName));
        Assert.Equal("new", File.ReadAllText(Path.Combine(local, "a.jpg")));

        // The records survive a new service over the same database.
        service.Dispose();
        using var again = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage("bob"), default);
        // The new service reads the same database name and finds nothing left to do.
        Assert.Empty((await Pass(again)).Files);
    }

    [Fact]
    public async Task StoppedDownloadIsFetchedAgainByTheNextPass()
    {
        var remote = Path.Combine(TestEnvironment.Data, "mona", "big.jpg");
        using (var file = File.Create(remote))
        {
            // The file is 200 chunks of 1 MiB, so 200 MiB in all. The random bytes make the hash
            // comparison below meaningful.
            var chunk = RandomNumberGenerator.GetBytes(1 << 20);
            for (var i = 0; i < 200; i++) file.Write(chunk);
        }
        var login = TestEnvironment.SignIn("mona");
        var local = Path.Combine(TestEnvironment.NewFolder("stop"), "big.jpg");
        using var service = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage("mona"), default);
        service.Mapping["/"] = Path.GetDirectoryName(local)!;
        service.Mapping.SetSyncState("/", true);

        // The handler watches the first file's progress and stops the pass once more than 1 MiB
        // has arrived, long before the end.
        Action<SyncState> stopEarly = state => state.Files[0].Progress.Changed += (_, progress) => { if (progress > 1 << 20) service.StopSync(); };
        service.OnStartSync += stopEarly;
        Assert.NotEqual(SyncFileStatus.Success, (await Pass(service)).Files.Single().Status);
        service.OnStartSync -= stopEarly;
        // The stopped pass leaves a partial local file behind.
        Assert.True(new FileInfo(local).Length < new FileInfo(remote).Length);

        Assert.Equal(SyncFileStatus.Success, (await Pass(service)).Files.Single().Status);
        using (var expected = File.OpenRead(remote))
        using (var actual = File.OpenRead(local))
            Assert.Equal(SHA256.HashData(expected), SHA256.HashData(actual));
        // Deletes both 200 MiB copies so they do not stay on disk.
        File.Delete(remote);
        File.Delete(local);
    }

    [Fact]
    public async Task MovIsSavedAsMp4WhenAsked()
    {
        TestEnvironment.WriteRemote("dave", "/m.jpg", "JPEG m");
        TestEnvironment.WriteRemote("dave", "/m.mov", "MOV m");
        var login = TestEnvironment.SignIn("dave");
        var local = TestEnvironment.NewFolder("mp4");
        SettingsStore.Settings.MapMovToMp4 = MovRemap.All;
        try
        {
            using var service = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage("dave"), default);
            service.Mapping["/"] = local;
            service.Mapping.SetSyncState("/", true);

            // Two files are reported, the JPEG and the MOV, and the MOV is written as m.mp4.
            Assert.Equal(2, (await Pass(service)).Files.Length);
            Assert.Equal("MOV m", File.ReadAllText(Path.Combine(local, "m.mp4")));
            Assert.False(File.Exists(Path.Combine(local, "m.mov")));
            Assert.Empty((await Pass(service)).Files);
        }
        finally
        {
            // The MOV-to-MP4 setting is global, so it is switched back off for the other tests.
            SettingsStore.Settings.MapMovToMp4 = MovRemap.None;
        }
    }

    [Fact]
    public async Task ConsoleCommandsOnARealService()
    {
        TestEnvironment.WriteRemote("carol", "/Shots/s.jpg", "JPEG s");
        var login = TestEnvironment.SignIn("carol");
        using var service = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage("carol"), default);
        service.Mapping["/"] = TestEnvironment.NewFolder("commands");

        // The lookup must find a command; the ! asserts that it does.
        OperationResult? Run(string line) => CommandHelper.Commands.GetByCommandString(line)!.TryExecute(line, service);

        // The "dirs" command gives a null result.
        Assert.Null(Run("dirs"));
        Assert.True(Run("enable /Shots")!.Value);
        Assert.True(service.Mapping.GetClosestDir("/Shots").SyncEnabled);
        // Turning on /Shots does not turn on the root.
        Assert.False(service.Mapping.GetClosestDir("/").SyncEnabled);
        Assert.True(Run("disable /Shots")!.Value);
        Assert.False(service.Mapping.GetClosestDir("/Shots").SyncEnabled);

        var missing = Assert.IsType<LocalizedOperationError>(Run("enable /Nope")!.Value.Error);
        // Comparing keys keeps the test independent of the current language's wording.
        Assert.Equal(Localized.Console.FolderNotFound.Key, missing.LocalizedMessage.Key);
    }

    [Fact]
    public void ConsoleForgetsAnExpiredSessionAndEnds()
    {
        var profile = TestEnvironment.NewFolder("console");
        var config = Path.Combine(Directory.CreateDirectory(Path.Combine(profile, "TelbeZo")).FullName, "config.cfg");
        // The session id "forgotten" is one the server never issued, so the console's first
        // request finds the session expired.
        File.WriteAllLines(config, ["Language = en-US", "SessionId = forgotten", "UserId = u-nina", "Username = nina", "ApiUrl = " + TestEnvironment.ServerUrl]);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TelbeZo.Core.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["XDG_CONFIG_HOME"] = profile },
        };

        using var console = Process.Start(start)!;
        // Output is read asynchronously before any input is written, so a full output pipe cannot
        // block the process.
        var output = console.StandardOutput.ReadToEndAsync();
        // The root folder that the console asks for before its first pass.
        console.StandardInput.WriteLine(TestEnvironment.NewFolder("console-root"));
        var exited = console.WaitForExit(30_000);
        // The process is killed on timeout so it does not outlive the test.
        if (!exited) console.Kill();
        Assert.True(exited);
        Assert.Equal(0, console.ExitCode);
        Assert.Contains(Localized.Login.SidExpired.ToString(), output.Result);
        // The config must no longer hold the expired session id.
        Assert.DoesNotContain("forgotten", File.ReadAllText(config));
    }

    /// <summary>
    /// Runs one pass the way the console's sync command does, with no loop, and returns its state.
    /// </summary>
    private static async Task<SyncState> Pass(SyncService service)
    {
        // Continuations run asynchronously, so the thread that raises OnEndSync is not used to run
        // the rest of the test.
        var ended = new TaskCompletionSource<OperationResult<SyncState>>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<OperationResult<SyncState>> onEnd = x => ended.TrySetResult(x);
        service.OnEndSync += onEnd;
        service.StartSync();
        // The 30 second limit turns a pass that never ends into a failure.
        var result = await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        service.OnEndSync -= onEnd;
        // OnEndSync is raised just before the pass clears its token.
        Assert.True(SpinWait.SpinUntil(() => !service.IsSyncing, 5000));
        Assert.True(result.Success);
        return result.Result;
    }
}
