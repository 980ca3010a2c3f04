/*
 * Builds the main window around a SyncService and an initial directory list, and starts the
 * service shortly after construction. The window is layered. An outer Grid holds the title bar and
 * directory list, plus a notification overlay, and on Linux also eight resize handles in a 5-pixel
 * frame. A separate grid draws a one-pixel gray outline on top. Dialogs opened from the title-bar
 * menu dim the outer Grid, and only one can be open at a time. A tray icon can keep the process
 * alive by hiding the window on close. ForceClose sets a flag so that a close really goes through.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelbeZo.Core;
using TelbeZo.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TelbeZo.UI.Pages;

public class MainWindow : Window
{
    private readonly SyncService Service;
    private readonly Decorator NotificationContainer;
    private readonly Grid Grid;
    /// <summary>
    /// Set only by ForceClose; the Closing handler in InitializeTrayIcon checks it so a forced
    /// close is not turned into hiding to the tray.
    /// </summary>
    private bool DoForceClose;
    /// <summary>
    /// Non-null while ShowDialogWindow awaits a dialog; further dialog requests during that time
    /// are dropped.
    /// </summary>
    private Window? CurrentDialogWindow;

    public MainWindow(SyncService service, IReadOnlyCollection<MDirectory> dirs)
    {
        Service = service;
        // The handler runs on the UI thread through the dispatcher. It shows a login window with
        // the expired-session message, then force-closes this window so the tray setting cannot
        // keep it hidden but alive.
        Service.OnLoginError += () => Dispatcher.UIThread.Post(() =>
        {
            new LoginWindow(Localized.Login.SidExpired).Show();
            ForceClose();
        }, DispatcherPriority.Normal);

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // On Linux only the platform border is kept and resizing comes from the SizeSide handles
        // added below; elsewhere the client area extends over the system chrome with no chrome
        // drawn, and the custom title bar takes its place.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) this.SystemDecorations = SystemDecorations.BorderOnly;
        else
        {
            this.ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
            this.ExtendClientAreaToDecorationsHint = true;
        }
        Workarounds.FixStartupLocation(this);
        // Width starts at its minimum of 1050; height starts at 690, 20 pixels above its minimum.
        MinWidth = Width = 1050;
        MinHeight = 670;
        Height = 690;
        Title = App.AppName;
        Icon = App.Icon;
        // The service passed in is disposed together with this window.
        Closed += delegate { service.Dispose(); };

        InitializeTrayIcon();

        var titleBar = new CustomMenuTitleBar();
        NativeMenu.SetMenu(this, titleBar.Menu.NativeMenu);
        // Both dialogs go through ShowDialogWindow, so a click while another dialog is open does
        // nothing.
        titleBar.Menu.Settings.Click += async () => await ShowDialogWindow(new SettingsWindow());
        titleBar.Menu.About.Click += async () => await ShowDialogWindow(new AboutWindow());
        titleBar.Menu.SwitchAccount.Click += () =>
        {
            new LoginWindow(false).Show();
            ForceClose();
        };
        titleBar.Menu.Prices.Click += () => Process.Start(new ProcessStartInfo("https://www.vendorapp.example/") { UseShellExecute = true });
        // The Russian page is chosen only when the locale is exactly "ru-RU"; every other locale
        // gets the English page.
        titleBar.Menu.FAQ.Click += () => Process.Start(new ProcessStartInfo(LocalizedString.Locale == "ru-RU" ? "https://wiki.vendorapp.example/index.php/User_guide" : "https://wiki.vendorapp.example/index.php/User_guide/en") { UseShellExecute = true });
        titleBar.Menu.Support.Click += OpenSupport;
        titleBar.Menu.TelegramChat.Click += () => Process.Start(new ProcessStartInfo(LocalizedString.Locale == "ru-RU" ? "https://t.me/VendorAppBeta" : "https://t.me/VendorAppBetaEn") { UseShellExecute = true });

        // Column 1 is the auto-width middle column and row 1 the upper of two 45-pixel rows. A
        // notification is therefore centered horizontally, in the band 45 to 90 pixels above the
        // bottom edge.
        NotificationContainer = new Decorator
        {
            [Grid.ColumnProperty] = 1,
            [Grid.RowProperty] = 1,
        };
        Grid notificationGrid = new()
        {
            ColumnDefinitions =
                {
                    new(),
                    new(1, GridUnitType.Auto),
                    new(),
                },
            RowDefinitions =
                {
                    new(),
                    new(45, GridUnitType.Pixel),
                    new(45, GridUnitType.Pixel),
                },
            Children =
                {
                    NotificationContainer,
                },
        };

        var list = new DirectoryList(service) { [Grid.RowProperty] = 1 };
        list.SetDirectories(dirs);

        // A 31-pixel row for the title bar; the directory list fills the rest.
        Grid contentGrid = new()
        {
            RowDefinitions =
              {
                  new(31, GridUnitType.Pixel),
                  new() /* content */,
              },
            Children =
              {
                  titleBar,
                  list,
              }
        };

        // On Linux this becomes a 3x3 grid with 5-pixel outer tracks for the resize handles;
        // elsewhere it is a single cell.
        Grid = new();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            Grid.ColumnDefinitions.Add(new() { Width = new(5, GridUnitType.Pixel) });
        Grid.ColumnDefinitions.Add(new());
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            Grid.ColumnDefinitions.Add(new() { Width = new(5, GridUnitType.Pixel) });
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            Grid.RowDefinitions.Add(new() { Height = new(5, GridUnitType.Pixel) });
        Grid.RowDefinitions.Add(new());
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            Grid.RowDefinitions.Add(new() { Height = new(5, GridUnitType.Pixel) });
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Each handle sits in its frame cell (column, row) and, when pressed, starts a resize
            // drag along its edge.
            Grid.Children.Add(new SizeSide(0, 1, StandardCursorType.SizeWestEast, WindowEdge.West, PlatformImpl));
            Grid.Children.Add(new SizeSide(2, 1, StandardCursorType.SizeWestEast, WindowEdge.East, PlatformImpl));
            Grid.Children.Add(new SizeSide(1, 0, StandardCursorType.SizeNorthSouth, WindowEdge.North, PlatformImpl));
            Grid.Children.Add(new SizeSide(1, 2, StandardCursorType.SizeNorthSouth, WindowEdge.South, PlatformImpl));
            Grid.Children.Add(new SizeSide(0, 0, StandardCursorType.TopLeftCorner, WindowEdge.NorthWest, PlatformImpl));
            Grid.Children.Add(new SizeSide(2, 0, StandardCursorType.TopRightCorner, WindowEdge.NorthEast, PlatformImpl));
            Grid.Children.Add(new SizeSide(0, 2, StandardCursorType.BottomLeftCorner, WindowEdge.SouthWest, PlatformImpl));
            Grid.Children.Add(new SizeSide(2, 2, StandardCursorType.BottomRightCorner, WindowEdge.SouthEast, PlatformImpl));
        }

        // "1 * 1" makes one-pixel outer rows and columns, so the eight SideBorder cells paint a
        // thin gray outline around the window in a layer above Grid.
        Grid borderGrid = new()
        {
            RowDefinitions = RowDefinitions.Parse("1 * 1"),
            ColumnDefinitions = ColumnDefinitions.Parse("1 * 1"),
            Children =
            {
                new SideBorder(0, 1), new SideBorder(2, 1), new SideBorder(1, 0),
                new SideBorder(1, 2), new SideBorder(0, 0), new SideBorder(2, 0),
                new SideBorder(0, 2), new SideBorder(2, 2)
            }
        };

        Grid.Children.Add(contentGrid);
        Grid.Children.Add(notificationGrid);
        // Spans of 3 let both layers cover the 5-pixel frame cells on Linux as well as the single
        // cell elsewhere.
        contentGrid.SetValue(Grid.ColumnSpanProperty, 3);
        contentGrid.SetValue(Grid.RowSpanProperty, 3);
        notificationGrid.SetValue(Grid.ColumnSpanProperty, 3);
        notificationGrid.SetValue(Grid.RowSpanProperty, 3);
        Panel layers = new()
        {
            Children =
            {
                Grid,
                borderGrid,
            },
        };

        Content = layers;
        // Start(true) runs about 100 ms after the posted callback; its result is not awaited here.
        Dispatcher.UIThread.Post(() => Task.Delay(100).ContinueWith(_ => service.Start(true)), DispatcherPriority.Normal);
    }

    private void ForceClose()
    {
        // The flag must be set before Close so the tray Closing handler lets the close proceed; if
        // Close throws, the process exits instead.
        DoForceClose = true;
        try { Close(); }
        catch { Environment.Exit(0); }
    }

    public async Task ShowDialogWindow(Window dialog)
    {
        if (CurrentDialogWindow != null) return;
        CurrentDialogWindow = dialog;
        // A black layer at alpha 127 dims the whole Grid while the dialog is up; a span of 9
        // exceeds both the 1 and 3 track layouts, so it covers every cell.
        var bg = new Border { Background = Colors.From(0, 0, 0, 127) };
        Grid.Children.Add(bg);
        bg.SetValue(Grid.ColumnSpanProperty, 9);
        bg.SetValue(Grid.RowSpanProperty, 9);
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        await dialog.ShowDialog(this);
        Grid.Children.Remove(bg);
        CurrentDialogWindow = null;
    }

    /// <summary>
    /// Passing null clears the notification; a new control replaces whatever was shown.
    /// </summary>
    public void ShowNotification(Control? control) => NotificationContainer.Child = control;

    private void OpenSupport()
    {
        // The key request is blocked on inside Task.Run, keeping the UI thread free. A failed
        // result is logged and no browser is opened. A thrown exception is logged by the
        // faulted-only continuation.
        Task.Run(() =>
        {
            var res = Service.GenerateUniqueKey(CancellationToken.None).Result;
            if (!res)
            {
                Logger.LogErr(res.Error);
                return;
            }
            var key = res.Result;
            Process.Start(new ProcessStartInfo($"https://accounts.uploadportal.example/links/autologinbykey?key={key}&redirect=/support") { UseShellExecute = true });
        }).ContinueWith(t => Logger.LogErr(t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
    }

    protected override void OnMeasureInvalidated()
    {
        base.OnMeasureInvalidated();
        // Content is the layers panel; only its direct Grid children are searched, which finds the
        // handles in Grid. Handles take pointer input only when system decorations are not Full
        // and the window is not maximized.
        var grids = ((Panel)Content!).Children.OfType<Grid>();
        var sizesides = grids.SelectMany(x => x.Children.OfType<SizeSide>());
        foreach (var sizeside in sizesides)
            sizeside.IsHitTestVisible = SystemDecorations != SystemDecorations.Full && WindowState != WindowState.Maximized;
    }

    private class SideBorder : UserControl
    {
        public SideBorder(int col, int row)
        {
            // A ZIndex above the SizeSide value keeps the outline drawn over its siblings.
            ZIndex = 1999998;
            Background = Colors.Gray186;
            SetValue(Grid.RowProperty, row);
            SetValue(Grid.ColumnProperty, col);
        }
    }

    private class SizeSide : UserControl
    {
        public SizeSide(int col, int row, StandardCursorType cursor, WindowEdge edge, Avalonia.Platform.IWindowImpl impl)
        {
            ZIndex = 99999;
            // A near-transparent background, unlike no background, makes the control receive
            // pointer presses while staying invisible.
            Background = Colors.AlmostTransparentWhite;
            Cursor = new(cursor);
            PointerPressed += (_, e) => (VisualRoot as Window)?.BeginResizeDrag(edge, e);
            SetValue(Grid.RowProperty, row);
            SetValue(Grid.ColumnProperty, col);
        }
    }

    private void InitializeTrayIcon()
    {
        TrayIcon icon = new()
        {
            ToolTipText = App.AppName,
            Icon = new(Resource.LoadStream(typeof(TelbeZo.Core.Api).Assembly, "img.tray_icon.png")),
        };

        // A null entry becomes a menu separator when the menu is built.
        var items = new (LocalizedString, Action)?[]
        {
            (Localized.Menu.Open, delegate { Dispatcher.UIThread.Post(() => { if (IsVisible) Hide(); else Show(); }, DispatcherPriority.Normal); }),
            null,
            (Localized.Menu.Close, delegate
            {
               // ForceClose is posted, and the process exits after one second even if the close
               // has not finished.
               Dispatcher.UIThread.Post(ForceClose, DispatcherPriority.Normal);
               Task.Delay(1000).ContinueWith(_ => Environment.Exit(0));
            }),
        }.ToImmutableArray();

        // The icon's visibility follows the tray setting's new value.
        Action<bool, bool> showIcon = (_, newv) => icon.IsVisible = newv;
        SettingsStore.Settings.BUseTray.SubscribeChanged(showIcon, true);
        // A window that really closes takes its icon with it; the next window has its own.
        Closed += delegate
        {
            SettingsStore.Settings.BUseTray.Changed -= showIcon;
            icon.Dispose();
        };
        // With the tray setting on, a normal close is cancelled and the window is hidden instead.
        Closing += (_, e) =>
        {
            if (SettingsStore.Settings.UseTray && !DoForceClose) { e.Cancel = true; Hide(); }
        };

        // Item texts are turned into strings when the menu is built, so the whole menu is rebuilt
        // on each language change; errors from setting it are ignored.
        LocalizedString.ChangeLangWeakEvent.Subscribe(this, OnChangeLang);
        void OnChangeLang()
        {
            NativeMenu menu = new();
            foreach (var item in items)
            {
                if (item is not (var (itemtext, action)))
                    menu.Items.Add(new NativeMenuItemSeparator());
                else
                {
                    NativeMenuItem itemmenu = new(itemtext.ToString());
                    itemmenu.Click += (_, _) => action();
                    menu.Items.Add(itemmenu);
                }
            }
            try { icon.Menu = menu; } catch { }
        }
        OnChangeLang();
    }
}
