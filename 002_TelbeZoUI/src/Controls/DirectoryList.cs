/*
 * The main window's content: the local root folder, which can be set here as the console asks
 * for it, and the user's remote folders as a tree, each row with its name, file count and size,
 * local path and a switch for its sync state. Rows follow every change of the mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TelbeZo.Core;

namespace TelbeZo.UI.Controls;

public class DirectoryList : UserControl
{
    private readonly SyncService Service;
    private readonly StackPanel Rows = new();
    private readonly TextBox RootBox;
    private readonly TextBlock RootError;
    private readonly List<Action> RowUpdates = [];

    public DirectoryList(SyncService service)
    {
        Service = service;

        RootBox = new TextBox { Text = service.Mapping["/"], MinWidth = 400, Margin = new(10, 0) };
        RootError = new TextBlock { Foreground = Colors.From(230, 90, 90), VerticalAlignment = VerticalAlignment.Center };
        var apply = new MPButton { Width = 100, Height = 26, FontSize = 13, Text = Localized.Dir.Apply, Background = Colors.MenuItemBackground, HoverBackground = Colors.From(113, 168, 79) };
        apply.OnClick += () => SetRoot(RootBox.Text);

        var rootRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(15, 10),
            Children = { Text(Localized.Dir.LocalRoot), RootBox, apply, RootError },
        };
        DockPanel.SetDock(rootRow, Dock.Top);

        Content = new DockPanel
        {
            Children = { rootRow, new ScrollViewer { Content = Rows, Margin = new(15, 0) } },
        };

        service.Mapping.UpdateEntryWeakEvent.Subscribe(this, (_, _) => Dispatcher.UIThread.Post(UpdateRows));
    }

    public void SetDirectories(IReadOnlyCollection<MDirectory> dirs)
    {
        Rows.Children.Clear();
        RowUpdates.Clear();
        if (dirs.Count == 0) return;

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
        var first = !Service.Mapping.RootSpecified;
        Service.Mapping["/"] = path;
        if (first) Service.Mapping.SetSyncState("/", true);
    }

    private void UpdateRows()
    {
        Rows.IsEnabled = Service.Mapping.RootSpecified;
        foreach (var update in RowUpdates) update();
    }

    private Control CreateRow(MDirectory dir, int depth)
    {
        var name = dir.Path == "/" ? "/" : dir.Path[(dir.Path.LastIndexOf('/') + 1)..];
        var local = new TextBlock { Foreground = Colors.GrayButton, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var toggle = new SwitchControl { Margin = new(10, 0) };
        toggle.OnUserToggle += enabled => Service.Mapping.SetSyncState(dir.Path, enabled);

        RowUpdates.Add(() =>
        {
            toggle.IsToggled = Service.Mapping.GetClosestDir(dir.Path).SyncEnabled;
            local.Text = Service.Mapping[dir.Path];
        });

        return new Grid
        {
            Height = 32,
            ColumnDefinitions = ColumnDefinitions.Parse("Auto 2* 150 3*"),
            Children =
            {
                toggle,
                new TextBlock { Text = name, Foreground = Colors.WhiteText, FontSize = 14, Margin = new(depth * 20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }.WithRowColumn(0, 1),
                Text(Localized.Dir.FilesSize, dir.TotalFiles, Helpers.ToReadableSize(dir.TotalSize)).WithRowColumn(0, 2),
                local.WithRowColumn(0, 3),
            },
        };
    }

    private static TextBlock Text(LocalizedString text, params object[] parameters)
    {
        var block = new TextBlock { Foreground = Colors.Gray186, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        block.Text = parameters.Length == 0 ? text : text.With(parameters);
        LocalizedString.ChangeLangWeakEvent.Subscribe(block, () => block.Text = parameters.Length == 0 ? text : text.With(parameters));
        return block;
    }
}
