/*
 * The main window's content: the local root folder, which can be set here as the console asks
 * for it, and the user's remote folders as a tree, each row with its name, file count and size,
 * local path and a switch for its sync state. Rows follow every change of the mapping. Below them
 * a status line follows the service's passes, with buttons to sync now, stop and pause. The
 * service raises its events on the sync thread, so each is posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TelbeZo.Core;
using TelbeZo.UI.Pages;

namespace TelbeZo.UI.Controls;

/// <summary>
/// Lays out a DockPanel with the root-folder row on top, the sync buttons and status line at the
/// bottom, and a scrolling stack of folder rows between. SetDirectories builds one row per folder
/// and records, per row, an update closure in RowUpdates and a progress text in RowProgress keyed
/// by the folder path; UpdateRows replays those closures. Service events are subscribed weakly with
/// this control as owner. Status is written both by button clicks and by service events, so
/// whichever runs last sets the text.
/// </summary>
public class DirectoryList : UserControl
{
    private readonly SyncService Service;
    private readonly StackPanel Rows = new();
    private readonly TextBox RootBox;
    private readonly TextBlock RootError;
    private readonly List<Action> RowUpdates = [];
    private readonly Dictionary<string, TextBlock> RowProgress = [];
    private readonly TextBlock Status;
    private readonly Limiter ProgressLimiter = new(250);
    private readonly HashSet<string> ReportedPaths = [];
    private IReadOnlyCollection<MDirectory> Shown = [];
    /// <summary>
    /// Set when Stop is pressed, cleared when the next check starts, and read when a pass ends so a
    /// stopped pass reports Stopped rather than its error count.
    /// </summary>
    private bool StopRequested;

    public DirectoryList(SyncService service)
    {
        Service = service;

        RootBox = new TextBox { Text = service.Mapping["/"], MinWidth = 400, Margin = new(10, 0) };
        RootError = new TextBlock { Foreground = Colors.From(230, 90, 90), VerticalAlignment = VerticalAlignment.Center };
        var apply = Button(Localized.Dir.Apply);
        apply.OnClick += () => SetRoot(RootBox.Text);

        var rootRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(15, 10),
            Children = { Text(Localized.Dir.LocalRoot), RootBox, apply, RootError },
        };
        DockPanel.SetDock(rootRow, Dock.Top);

        Status = new TextBlock { Foreground = Colors.Gray186, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0) };
        var syncNow = Button(Localized.Sync.SyncNow);
        syncNow.OnClick += service.StartSync;
        var stop = Button(Localized.Sync.Stop);
        stop.OnClick += () =>
        {
            // Taken before StopSync so it records whether a pass was running at the moment of the
            // press.
            StopRequested = service.IsSyncing;
            service.StopSync();
            Status.Text = Localized.Sync.StatusStopped;
        };
        // The starting label follows the current paused state; the Changed handler below keeps it
        // in step.
        var pause = Button(service.IsPaused.Value ? Localized.Sync.Resume : Localized.Sync.Pause);
        pause.OnClick += () => service.IsPaused.Value = !service.IsPaused.Value;
        service.IsPaused.Changed += (_, paused) => Dispatcher.UIThread.Post(() =>
        {
            pause.Text = paused ? Localized.Sync.Resume : Localized.Sync.Pause;
            Status.Text = paused ? Localized.Sync.StatusPaused : Localized.Sync.StatusResumed;
        });

        var bottomRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 45,
            Margin = new(15, 0),
            Children = { syncNow, stop, pause, Status },
        };
        DockPanel.SetDock(bottomRow, Dock.Bottom);

        Content = new DockPanel
        {
            Children = { rootRow, bottomRow, new ScrollViewer { Content = Rows, Margin = new(15, 0) } },
        };

        // A mapping change only refreshes toggles and local paths through UpdateRows; the set of
        // rows stays as it is.
        service.Mapping.UpdateEntryWeakEvent.Subscribe(this, (_, _) => Dispatcher.UIThread.Post(UpdateRows));
        service.CheckStartedWeakEvent.Subscribe(this, () => Dispatcher.UIThread.Post(() =>
        {
            StopRequested = false;
            Status.Text = Localized.Sync.StatusChecking;
        }));
        service.FilesCheckedWeakEvent.Subscribe(this, state => Dispatcher.UIThread.Post(() => OnFilesChecked(state)));
        // The handler is attached to each new state's Progress as its pass starts, and every
        // change goes through ProgressLimiter before a redraw is posted.
        service.StartSyncWeakEvent.Subscribe(this, state => state.Progress.Changed += (_, _) => ProgressLimiter.Invoke(() => Dispatcher.UIThread.Post(() => ShowProgress(state))));
        service.EndSyncWeakEvent.Subscribe(this, result => Dispatcher.UIThread.Post(() => OnEndSync(result)));
        service.OnPathError += path => Dispatcher.UIThread.Post(() =>
        {
            // HashSet.Add returns false for a path already reported, so each path gets one message
            // box for the life of this control.
            if (ReportedPaths.Add(path))
                new OkMessageBox { Text = Localized.Sync.InvalidPathChars.With(path) }.Show(Owner);
        });
    }

    /// <summary>
    /// The cast assumes the control's top level is a Window.
    /// </summary>
    private Window Owner => (Window)TopLevel.GetTopLevel(this)!;

    public void SetDirectories(IReadOnlyCollection<MDirectory> dirs)
    {
        // All three collections are cleared together so RowUpdates and RowProgress only refer to
        // rows that are shown.
        Rows.Children.Clear();
        RowUpdates.Clear();
        RowProgress.Clear();
        Shown = dirs;
        // With no folders UpdateRows is skipped, so Rows.IsEnabled keeps its last value.
        if (dirs.Count == 0) return;

        // Depth is the count of parents TreeItem gives the item; it becomes a left margin of 20
        // per level.
        foreach (var item in TreeItem.FromDirectories(dirs).RecurseValuesOrdered)
            Rows.Children.Add(CreateRow(item.Item, item.GetParentsRecursive().Count()));

        UpdateRows();
    }

    /// <summary>
    /// Sets the local root folder, creating it; the first root also turns syncing on, as the
    /// console does.
    /// </summary>
    private void SetRoot(string? path)
    {
        path = path?.Trim();
        // Input of only spaces trims to empty and is ignored, leaving any earlier error text in
        // place.
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception e)
        {
            RootError.Text = Localized.Dir.CouldNotCreate + ": " + e.Message;
            return;
        }

        RootError.Text = null;
        // Read before the assignment so only the first root, not a later change of it, turns
        // syncing on.
        var first = !Service.Mapping.RootSpecified;
        Service.Mapping["/"] = path;
        if (first) Service.Mapping.SetSyncState("/", true);
    }

    /// <summary>
    /// Rebuilds the list when the folders have changed, and asks whether to sync each folder that
    /// neither the mapping nor the list held, if the settings say so.
    /// </summary>
    private void OnFilesChecked(SyncState state)
    {
        Status.Text = Localized.Sync.StatusFound.With(state.Files.Length, Helpers.ToReadableSize(state.DownloadSize.Value));

        var dirs = state.Directories;
        // Computed before SetDirectories replaces Shown, since afterwards every found folder would
        // already be in Shown.
        var added = dirs.Where(x => !Shown.Any(y => y.Path == x.Path) && !Service.Mapping.Any(y => y.Key == x.Path)).ToArray();
        // Rebuilds when the count differs or any found folder lacks a DataEquals match, so the
        // same paths with changed counts or sizes also rebuild.
        if (dirs.Length != Shown.Count || !dirs.All(x => Shown.Any(x.DataEquals)))
            SetDirectories(dirs);

        // The setting only gates the questions; the list has already been rebuilt.
        if (!SettingsStore.Settings.ShowNewDirectoryWarning) return;
        foreach (var dir in added)
            new YesNoMessageBox(false)
            {
                Text = Localized.Dir.NewDirectory.With(dir.Path),
                OnClick = answer => Service.Mapping.SetSyncState(dir.Path, answer),
            }.Show(Owner);
    }

    private void ShowProgress(SyncState state)
    {
        Status.Text = Localized.Sync.StatusProgress.With(Helpers.ToReadableSize(state.Progress.Value), Helpers.ToReadableSize(state.DownloadSize.Value), Helpers.ToReadableSize(state.GetSpeed()));

        // Rows are matched by folder path; files whose folder has no row are skipped. Two files of
        // 10 and 20 bytes with 5 and 0 done give 5 of 30 bytes.
        foreach (var folder in state.Files.GroupBy(x => x.GetFolder()))
            if (RowProgress.TryGetValue(folder.Key, out var progress))
                progress.Text = Helpers.ToReadableSize(folder.Sum(x => x.Progress.Value)) + " / " + Helpers.ToReadableSize(folder.Sum(x => x.DownloadSize.Value));
    }

    /// <summary>
    /// A network failure shows the no-connection notice, which the next successful pass removes.
    /// </summary>
    private void OnEndSync(OperationResult<SyncState> result)
    {
        // Every row's progress is cleared whether the pass failed or succeeded.
        foreach (var progress in RowProgress.Values) progress.Text = null;
        var window = TopLevel.GetTopLevel(this) as MainWindow;

        if (!result)
        {
            // Only connection errors show the notice; other failures change the status line alone.
            if (SyncService.IsConnectionError(result.Error))
                window?.ShowNotification(new InternetErrorNotification());
            Status.Text = Localized.Sync.StatusFailed.With(result.Error.Message);
            return;
        }

        // Passing null removes a notice left by an earlier failed pass.
        window?.ShowNotification(null);
        Status.Text = StopRequested ? Localized.Sync.StatusStopped : Localized.Sync.StatusEnded.With(result.Result.Errors.Count);
    }

    private void UpdateRows()
    {
        // Rows stay disabled until a root is set, so no toggle can change sync state before there
        // is a local root.
        Rows.IsEnabled = Service.Mapping.RootSpecified;
        foreach (var update in RowUpdates) update();
    }

    private Control CreateRow(MDirectory dir, int depth)
    {
        // Takes the text after the last slash, so "/photos/2020" shows "2020"; the root keeps "/".
        var name = dir.Path == "/" ? "/" : dir.Path[(dir.Path.LastIndexOf('/') + 1)..];
        var local = new TextBlock { Foreground = Colors.GrayButton, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var toggle = new SwitchControl { Margin = new(10, 0) };
        // The indexer overwrites on a repeated path, so two rows with one path leave only the
        // later row's progress updated.
        var progress = RowProgress[dir.Path] = new TextBlock { Foreground = Colors.Accent, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        toggle.OnUserToggle += enabled => Service.Mapping.SetSyncState(dir.Path, enabled);

        RowUpdates.Add(() =>
        {
            // The state is read through GetClosestDir rather than an exact lookup of this path.
            toggle.IsToggled = Service.Mapping.GetClosestDir(dir.Path).SyncEnabled;
            local.Text = Service.Mapping[dir.Path];
        });

        return new Grid
        {
            Height = 32,
            ColumnDefinitions = ColumnDefinitions.Parse("Auto 2* 150 130 3*"),
            Children =
            {
                toggle,
                new TextBlock { Text = name, Foreground = Colors.WhiteText, FontSize = 14, Margin = new(depth * 20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }.WithRowColumn(0, 1),
                Text(Localized.Dir.FilesSize, dir.TotalFiles, Helpers.ToReadableSize(dir.TotalSize)).WithRowColumn(0, 2),
                progress.WithRowColumn(0, 3),
                local.WithRowColumn(0, 4),
            },
        };
    }

    private static MPButton Button(LocalizedString text)
        => new() { Width = 150, Height = 28, FontSize = 13, Margin = new(0, 0, 10, 0), Text = text, Background = Colors.MenuItemBackground, HoverBackground = Colors.From(113, 168, 79) };

    private static TextBlock Text(LocalizedString text, params object[] parameters)
    {
        var block = new TextBlock { Foreground = Colors.Gray186, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        block.Text = parameters.Length == 0 ? text : text.With(parameters);
        // The arguments are captured at creation, so a language change re-formats the same values;
        // the weak subscription is owned by the block.
        LocalizedString.ChangeLangWeakEvent.Subscribe(block, () => block.Text = parameters.Length == 0 ? text : text.With(parameters));
        return block;
    }
}
