/*
 * The sync jobs of the main window: its status line, controls, no-connection notice, new-folder
 * question, path-error message and expired session, through the real MainWindow, DirectoryList
 * and SyncService against the stand-in server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TelbeZo.Core;
using TelbeZo.UI.Controls;
using TelbeZo.UI.Pages;
using static TelbeZo.Tests.UiTestApp;

namespace TelbeZo.Tests;

/// <summary>
/// Runs the main window's sync jobs through a real MainWindow from DesktopTests.OpenMainWindow.
/// Open maps "/" to a fresh folder, enables sync and returns after that first pass. Pass is the
/// step every test repeats: it hooks OnEndSync, applies the caller's changes, starts a pass, waits
/// for it to end and then runs the UI jobs so the window shows the result. Tests that change global
/// settings restore them in finally blocks.
/// </summary>
public class SyncJobsTests
{
    /// <summary>
    /// Opens the user's main window, sets its root folder and returns once the pass that follows
    /// has ended.
    /// </summary>
    private static async Task<(MainWindow Window, SyncService Service, string Root)> Open(string user)
    {
        var (window, service) = await DesktopTests.OpenMainWindow(user);
        var root = TestEnvironment.NewFolder(user);
        // The mapping changes run inside Pass, so they are in place before the pass starts.
        await Pass(service, () =>
        {
            service.Mapping["/"] = root;
            service.Mapping.SetSyncState("/", true);
        });
        return (window, service, root);
    }

    private static async Task Pass(SyncService service, Action? before = null)
    {
        var ended = false;
        // The handler is kept in a variable so the same delegate can be removed afterwards.
        Action<OperationResult<SyncState>> onEnd = _ => ended = true;
        service.OnEndSync += onEnd;
        before?.Invoke();
        service.StartSync();
        await WaitFor(() => ended);
        service.OnEndSync -= onEnd;
        // The second wait keeps a following Pass from starting while this pass is still marked as
        // syncing.
        await WaitFor(() => !service.IsSyncing);
        // UI updates posted during the pass are applied before asserts read the controls.
        Dispatcher.UIThread.RunJobs();
    }

    private static bool Shows(Control root, string text) => Find<TextBlock>(root).Any(x => x.Text == text);

    [AvaloniaFact]
    public async Task StatusLineFollowsThePass()
    {
        var (window, service, root) = await Open("gina");
        // The file is written after Open's pass, so this pass finds it as new.
        TestEnvironment.WriteRemote("gina", "/Big/big.jpg", new string('x', 600_000));
        var texts = new List<string?>();
        // Records every TextBlock text change during the pass, including texts that are later
        // replaced.
        using var _ = TextBlock.TextProperty.Changed.Subscribe(x => texts.Add(x.NewValue.GetValueOrDefault()));

        // The progress is redrawn at most every 250 ms.
        await Task.Delay(300);
        await Pass(service);

        Assert.True(File.Exists(Path.Combine(root, "Big", "big.jpg")));
        Assert.Contains(Localized.Sync.StatusChecking.ToString(), texts);
        Assert.Contains(Localized.Sync.StatusFound.With(1, Helpers.ToReadableSize(600_000)), texts);
        // Only the first ten characters of the progress text are compared, since the rest is
        // filled in per update.
        Assert.Contains(texts, x => x?.StartsWith(Localized.Sync.StatusProgress.ToString()[..10]) ?? false);
        // The progress ends with the total size found.
        Assert.Contains(texts, x => x?.EndsWith(" / " + Helpers.ToReadableSize(600_000)) ?? false);
        Assert.True(Shows(window, Localized.Sync.StatusEnded.With(0)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ControlsChangeTheService()
    {
        var (window, service, _) = await Open("hank");
        // In this list, buttons[3] toggles pause and resume, buttons[2] stops and buttons[1]
        // starts a pass.
        var buttons = Find<MPButton>(Find<DirectoryList>(window).Single()).ToArray();

        Click(buttons[3]);
        await WaitFor(() => Shows(window, Localized.Sync.StatusPaused));
        Assert.True(service.IsPaused.Value);
        Click(buttons[3]);
        await WaitFor(() => Shows(window, Localized.Sync.StatusResumed));
        Assert.False(service.IsPaused.Value);

        Click(buttons[2]);
        // The stopped status shows at once, with no wait.
        Assert.True(Shows(window, Localized.Sync.StatusStopped));

        TestEnvironment.WriteRemote("hank", "/h.jpg", "H");
        var ended = false;
        service.OnEndSync += _ => ended = true;
        Click(buttons[1]);
        await WaitFor(() => ended && Shows(window, Localized.Sync.StatusEnded.With(0)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task NoConnectionShowsTheNoticeUntilAPassSucceeds()
    {
        var (window, service, _) = await Open("ivan");
        var url = SettingsStore.Settings.ApiUrl;
        try
        {
            // Nothing answers at this address, so the pass fails and leaves one no-connection
            // notice.
            SettingsStore.Settings.ApiUrl = "http://127.0.0.1:1/";
            await Pass(service);
            Assert.Single(Find<InternetErrorNotification>(window));
        }
        finally
        {
            // The address is restored before the next pass, whose success removes the notice.
            SettingsStore.Settings.ApiUrl = url;
        }

        await Pass(service);
        Assert.Empty(Find<InternetErrorNotification>(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewRemoteFolderIsAskedAboutAndShown()
    {
        var (window, service, root) = await Open("judy");

        // A folder that appears after the first pass brings a yes/no question naming it.
        TestEnvironment.WriteRemote("judy", "/Asked/a.jpg", "A");
        await Pass(service);
        var box = window.OwnedWindows.OfType<YesNoMessageBox>().Single();
        Assert.Equal(Localized.Dir.NewDirectory.With("/Asked"), box.Text);
        // The last button's answer leaves the folder disabled but still listed.
        Click(Find<MPButton>(box).Last());
        Assert.False(service.Mapping.GetClosestDir("/Asked").SyncEnabled);
        Assert.True(Shows(window, "Asked"));

        // With the warning off, the new folder is not asked about. It follows the enabled "/" and
        // is downloaded.
        SettingsStore.Settings.ShowNewDirectoryWarning = false;
        try
        {
            TestEnvironment.WriteRemote("judy", "/Quiet/q.jpg", "Q");
            await Pass(service);
            Assert.Empty(window.OwnedWindows);
            Assert.True(Shows(window, "Quiet"));
            Assert.True(File.Exists(Path.Combine(root, "Quiet", "q.jpg")));
        }
        finally
        {
            SettingsStore.Settings.ShowNewDirectoryWarning = true;
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task InvalidPathIsNamedAndTheRestSyncs()
    {
        // These files are written before Open, so the first pass meets the invalid folder name.
        TestEnvironment.WriteRemote("kate", "/Bad|Dir/b.jpg", "B");
        TestEnvironment.WriteRemote("kate", "/Good/g.jpg", "G");
        var (window, _, root) = await Open("kate");

        // The invalid folder is named in an OK box, while the valid folder is still synced.
        var box = window.OwnedWindows.OfType<OkMessageBox>().Single();
        Assert.Equal(Localized.Sync.InvalidPathChars.With("/Bad|Dir"), box.Text);
        Assert.True(File.Exists(Path.Combine(root, "Good", "g.jpg")));
        box.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExpiredSessionBringsTheSignInForm()
    {
        var (window, service, _) = await Open("liam");
        var closed = false;
        window.Closed += (_, _) => closed = true;
        LoginWindow? login = null;
        // A class handler catches the LoginWindow when it opens. Disposing the subscription
        // removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<LoginWindow>((x, _) => login = x);

        // After the session has expired on the server, the next pass closes the main window, stops
        // the service and shows the sign-in form with the expiry message.
        await new HttpClient().PostAsync(TestEnvironment.ServerUrl + "stub/expire", null);
        service.StartSync();
        await WaitFor(() => closed && login is not null);
        Assert.False(service.IsServiceWorking);
        Assert.True(login!.IsVisible);
        Assert.True(Shows(login, Localized.Login.SidExpired));
        login.Close();
    }
}
