/*
 * The desktop program's jobs through its real windows, headless, against the stand-in server.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelbeZo.Core;
using TelbeZo.UI;
using TelbeZo.UI.Controls;
using TelbeZo.UI.Pages;
using static TelbeZo.Tests.UiTestApp;

namespace TelbeZo.Tests;

/// <summary>
/// Drives the desktop windows headlessly with Avalonia.Headless. The AvaloniaFact tests run on the
/// UI thread, and the Find, Click and WaitFor helpers from UiTestApp look up controls and await
/// conditions. OpenMainWindow signs a test user in, creates a SyncService on that user's
/// DatabaseStorage and waits for the service loop to run. SyncJobsTests also uses it. Tests that
/// change Console.Out or SettingsStore.Settings set those values back before they end.
/// </summary>
public class DesktopTests
{
    /// <summary>
    /// Signs in through TestEnvironment, builds the service from the returned session and user ids,
    /// and fills the window with the directory list fetched from the service.
    /// </summary>
    internal static async Task<(MainWindow, SyncService)> OpenMainWindow(string user)
    {
        var login = TestEnvironment.SignIn(user);
        var service = await SyncService.Create(login.SessionId, login.UserId, new DatabaseStorage(user), default);
        var window = new MainWindow(service, (await service.GetDirectories(default)).Result);
        window.Show();
        // The window starts the service's loop shortly after it opens; passes then run on it.
        await WaitFor(() => service.IsServiceWorking);
        return (window, service);
    }

    /// <summary>
    /// Finds the first Grid that holds a TextBlock with exactly this text and returns that row's
    /// only switch. First throws if no row shows the name, and Single throws if the row has no
    /// switch or more than one.
    /// </summary>
    private static SwitchControl SwitchOf(Control root, string name)
        => Find<Grid>(root).First(x => x.Children.OfType<TextBlock>().Any(t => t.Text == name)).Children.OfType<SwitchControl>().Single();

    /// <summary>
    /// Stands in for the system browser: an xdg-open first on PATH that records what it opens.
    /// </summary>
    private static string FakeBrowser()
    {
        var folder = TestEnvironment.NewFolder("browser");
        var script = Path.Combine(folder, "xdg-open");
        // The script appends its first argument as a line to "opened", so a test can count and
        // read the links it was asked to open.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> {folder}/opened\n");
        // The script needs the execute bit to be run from PATH.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The folder is put first on PATH, so this script is found before any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        return Path.Combine(folder, "opened");
    }

    [Fact]
    public void SecondCopyIsTheLiveProcessNamedInTheConfigFolder()
    {
        // instance.pid in the config folder names the process that holds the program.
        var file = Path.Combine(SettingsStore.ConfigDirectory, "instance.pid");
        // A live process whose id is written to the file as if it were another running copy.
        using var other = Process.Start("sleep", "30");
        File.WriteAllText(file, other.Id.ToString());

        Assert.True(Init.IsAnotherInstanceRunning(out var process));
        Assert.Equal(other.Id, process.Id);

        // Once that process has exited, its id no longer counts. The check then writes the current
        // process id to the file, and a further check does not count the current process as
        // another copy.
        other.Kill();
        other.WaitForExit();
        Assert.False(Init.IsAnotherInstanceRunning(out _));
        Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(file));
        Assert.False(Init.IsAnotherInstanceRunning(out _));
    }

    [AvaloniaFact]
    public async Task SignInShowsErrorsThenOpensTheMainWindowAndSavesTheSession()
    {
        // The value is discarded; only the effect of reading the property is wanted before the
        // window signs in.
        _ = TestEnvironment.ServerUrl;
        // false shows the sign-in form. The window created with true further down signs in with
        // the saved session instead.
        var login = new LoginWindow(false);
        login.Show();
        var closed = false;
        login.Closed += (_, _) => closed = true;
        // In visual-tree order, boxes[0] is the login, boxes[1] the password, and buttons[0] signs
        // in.
        var (boxes, buttons) = (Find<TextBox>(login).ToArray(), Find<MPButton>(login).ToArray());
        // The text is compared in the current locale.
        bool Shows(LocalizedString text) => Find<TextBlock>(login).Any(x => x.Text == text.ToString());

        // With empty fields, the error shows at once, with no wait.
        Click(buttons[0]);
        Assert.True(Shows(Localized.Login.EmptyField));

        boxes[0].Text = "erin@example.com";
        boxes[1].Text = "wrong";
        // A wrong password is rejected asynchronously, so the test waits for the message, and the
        // window stays open.
        Click(buttons[0]);
        await WaitFor(() => Shows(Localized.Login.WrongLoginPassword));
        Assert.False(closed);

        boxes[1].Text = TestEnvironment.Password;
        Click(buttons[0]);
        // A correct password closes the window and saves the account's user name to the settings.
        await WaitFor(() => closed);
        Assert.Equal("erin", SettingsStore.Settings.Username);

        // The next start signs in with the saved session and shows no form.
        var next = new LoginWindow(true);
        closed = false;
        next.Closed += (_, _) => closed = true;
        next.Show();
        // The second StackPanel holds the form. It stays hidden while the saved session is used.
        Assert.False(Find<StackPanel>(next).Skip(1).First().IsVisible);
        await WaitFor(() => closed);
    }

    [AvaloniaFact]
    public async Task ExternalSignInThroughItsLink()
    {
        _ = TestEnvironment.ServerUrl;
        var output = new StringWriter();
        var console = Console.Out;
        // The external sign-in writes its link to the console, so the output is captured to read
        // the link back.
        Console.SetOut(output);
        try
        {
            var login = new LoginWindow(false);
            login.Show();
            var closed = false;
            login.Closed += (_, _) => closed = true;

            // The second button starts the external sign-in.
            Click(Find<MPButton>(login).ElementAt(1));
            await WaitFor(() => output.ToString().Contains("/auth/external/open"));
            // The output is split on whitespace, and the first word that holds the path is taken
            // as the link.
            var link = output.ToString().Split().First(x => x.Contains("/auth/external/open"));
            // Opening the link completes the sign-in, and the waiting window then closes by
            // itself.
            await new HttpClient().GetStringAsync(link);

            await WaitFor(() => closed);
            Assert.Equal("alice", SettingsStore.Settings.Username);
        }
        finally
        {
            // The console is restored even if an assert failed.
            Console.SetOut(console);
        }
    }

    [AvaloniaFact]
    public async Task MainWindowSetsTheRootAndSyncStatesThatTheNextPassUses()
    {
        // The remote files are two under "/Pics", one of them in the subfolder "Deep", and one
        // under "/Other".
        TestEnvironment.WriteRemote("frank", "/Pics/p.jpg", "P");
        TestEnvironment.WriteRemote("frank", "/Pics/Deep/q.jpg", "Q");
        TestEnvironment.WriteRemote("frank", "/Other/o.jpg", "O");
        var (window, service) = await OpenMainWindow("frank");
        var list = Find<DirectoryList>(window).Single();
        // A folder that holds one file of one byte shows that count and size.
        Assert.Contains(Find<TextBlock>(list), x => x.Text == Localized.Dir.FilesSize.With(1, Helpers.ToReadableSize(1)));

        var root = Path.Combine(TestEnvironment.NewFolder("ui"), "root");
        // The first TextBox takes the root path, and the first button applies it. The folder is
        // created on disk right away.
        Find<TextBox>(list).First().Text = root;
        Click(Find<MPButton>(list).First());
        Assert.True(Directory.Exists(root));
        Assert.True(SwitchOf(list, "Deep").IsToggled);

        // Switching "/Pics" off also turns off "Deep", which has no entry of its own, in both the
        // mapping and the list.
        Click(SwitchOf(list, "Pics"));
        Assert.False(service.Mapping.GetClosestDir("/Pics/Deep").SyncEnabled);
        Assert.False(SwitchOf(list, "Deep").IsToggled);
        // The list shows the local path of "Deep", derived from the root.
        Assert.Contains(Find<TextBlock>(list), x => x.Text == Path.Combine(root, "Pics", "Deep"));

        // The mapping is saved asynchronously, so the test waits until a fresh DatabaseStorage of
        // the same user reads "/Pics" as disabled.
        await WaitFor(() => new DatabaseStorage("frank").LoadMappings(default).Result.Any(x => x.Key == "/Pics" && !x.Value.SyncEnabled));
        // The next pass downloads "/Other" and skips the disabled "/Pics".
        service.StartSync();
        await WaitFor(() => File.Exists(Path.Combine(root, "Other", "o.jpg")));
        Assert.False(File.Exists(Path.Combine(root, "Pics", "p.jpg")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedOrPutBackAndRelabelTheWindows()
    {
        var (window, _) = await OpenMainWindow("frank");
        var menu = Find<CustomMenuTitleBar>(window).Single().Menu;
        var settings = SettingsStore.Settings;
        var config = Path.Combine(SettingsStore.ConfigDirectory, "config.cfg");

        // Raises the menu click and runs the queued UI jobs so the dialog is open before it is
        // looked up among the owned windows.
        SettingsWindow Open()
        {
            menu.Settings.RaiseClick();
            Dispatcher.UIThread.RunJobs();
            return window.OwnedWindows.OfType<SettingsWindow>().Single();
        }

        void Change(SettingsWindow dialog, string interval, string language)
        {
            Find<TextBox>(dialog).First().Text = interval;
            var boxes = Find<ComboBox>(dialog).ToArray();
            // The language entry is matched by its displayed name. The other two boxes get the
            // indexes that the saved lines below expect to become LogLevel = All and MapMovToMp4 =
            // OnlyExisting.
            boxes[0].SelectedIndex = boxes[0].Items.Cast<ComboBoxItem>().ToList().FindIndex(x => x.Content!.ToString() == Localized.Lang.GetByLocale(language).ToString());
            boxes[1].SelectedIndex = 2;
            boxes[2].SelectedIndex = 1;
            // A hit test reads the last rendered frame.
            dialog.CaptureRenderedFrame();
            // Each switch is clicked once per call, so a second call flips every switch back.
            foreach (var toggle in Find<SwitchControl>(dialog))
            {
                // The middle of a switch takes the click, also the hollow ring of one that is off.
                var middle = toggle.TranslatePoint(new(toggle.Bounds.Width / 2, toggle.Bounds.Height / 2), dialog)!.Value;
                Assert.Same(toggle, (dialog.InputHitTest(middle) as Visual)?.FindAncestorOfType<SwitchControl>(true));
                Click(toggle);
            }
            Dispatcher.UIThread.RunJobs();
        }

        try
        {
            var dialog = Open();
            // Changes apply at once, before saving: the locale, the menu header and autostart all
            // follow.
            Change(dialog, "9", "ru-RU");
            Assert.Equal("ru-RU", LocalizedString.Locale);
            Assert.Contains(Find<MenuItem>(window), x => x.Header as string == "Меню");
            Assert.True(Autostart.IsEnabled);
            // The last button saves and hides the dialog.
            Click(Find<MPButton>(dialog).Last());
            Assert.False(dialog.IsVisible);

            var saved = File.ReadAllLines(config);
            foreach (var line in new[] { "CheckInterval = 9", "Language = ru-RU", "LogLevel = All", "MapMovToMp4 = OnlyExisting", "UseTray = True", "ShowNewDirectoryWarning = False", "DownloadDuplicates = True" })
                Assert.Contains(line, saved);

            // This second round of changes is previewed and then dropped. Closing without saving
            // puts back the locale and autostart and leaves config.cfg as it was, compared here in
            // any line order.
            dialog = Open();
            Change(dialog, "3", "en-US");
            Assert.Equal("en-US", LocalizedString.Locale);
            Assert.False(Autostart.IsEnabled);
            dialog.Close();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("ru-RU", LocalizedString.Locale);
            Assert.True(Autostart.IsEnabled);
            Assert.Equal(saved.Order(), File.ReadAllLines(config).Order());
        }
        finally
        {
            (settings.CheckInterval, settings.Language, settings.LogLevel, settings.MapMovToMp4) = (5, "en-US", LogLevel.Basic, MovRemap.None);
            (settings.UseTray, settings.ShowNewDirectoryWarning, settings.DownloadDuplicates) = (false, true, false);
            // Autostart is not part of the settings, so it is reset on its own.
            Autostart.SetEnabled(false);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task AboutLinksTrayAndSwitchAccount()
    {
        var opened = FakeBrowser();
        var (window, service) = await OpenMainWindow("frank");
        var menu = Find<CustomMenuTitleBar>(window).Single().Menu;

        menu.About.RaiseClick();
        Dispatcher.UIThread.RunJobs();
        var about = window.OwnedWindows.OfType<AboutWindow>().Single();
        Assert.Contains(Find<TextBlock>(about), x => x.Text == App.AppName && x.Text.EndsWith(Init.GetVersion()));
        // The about window's only button closes it.
        Click(Find<MPButton>(about).Single());
        Assert.Empty(window.OwnedWindows);

        // Each of the four menu items opens one link through the xdg-open on PATH, so the test
        // waits for four lines.
        menu.Prices.RaiseClick();
        menu.FAQ.RaiseClick();
        menu.TelegramChat.RaiseClick();
        menu.Support.RaiseClick();
        await WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 4);
        var links = File.ReadAllLines(opened);
        Assert.Contains("https://www.vendorapp.example/", links);
        Assert.Contains("https://t.me/VendorAppBetaEn", links);
        // For the link that carries a key, only its prefix and a minimum length are checked.
        Assert.Contains(links, x => x.StartsWith("https://accounts.uploadportal.example/links/autologinbykey?key=") && x.Length > 70);

        // With UseTray on, closing only hides the window. It is turned off again before the window
        // is shown.
        SettingsStore.Settings.UseTray = true;
        window.Close();
        Assert.False(window.IsVisible);
        SettingsStore.Settings.UseTray = false;
        window.Show();

        var closed = false;
        window.Closed += (_, _) => closed = true;
        // Switching account closes the window and stops the service before RaiseClick returns.
        menu.SwitchAccount.RaiseClick();
        Assert.True(closed);
        Assert.False(service.IsServiceWorking);
    }

    /// <summary>
    /// NoInlining keeps the window in this frame only, so after the method returns, the
    /// WeakReference is the test's only hold on it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static async Task<WeakReference> SwitchAccount()
    {
        var (window, _) = await OpenMainWindow("frank");
        Find<CustomMenuTitleBar>(window).Single().Menu.SwitchAccount.RaiseClick();
        Dispatcher.UIThread.RunJobs();
        return new WeakReference(window);
    }

    [AvaloniaFact]
    public async Task SwitchedAccountsWindowGoesWithItsTrayIcon()
    {
        // The tray icon's handler on the global UseTray setting held the closed window and its icon.
        var window = await SwitchAccount();
        // Up to five rounds of waiting, UI jobs and collection, ending early once the window has
        // been freed.
        for (var i = 0; i < 5 && window.IsAlive; i++)
        {
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.False(window.IsAlive);
    }
}
