/*
 * The top row of the main window, which has no system title bar on Linux: the program's title,
 * which moves the window when dragged, a menu of the items in Menu, and minimize and close
 * buttons. Menu.NativeMenu holds the same items for the platform's own menu.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using TelbeZo.Core;

namespace TelbeZo.UI.Controls;

/// <summary>
/// Builds a 31-pixel title row as a four-column grid: one drop-down menu whose entries come from
/// Menu.All, the program name in a stretching column that starts a window move when pressed, and
/// minimize and close buttons. Each entry, here and in Menu.NativeMenu, calls the same
/// Item.RaiseClick, so a handler on an Item's Click answers both menus. The window is looked up
/// through VisualRoot at the moment of the press or click, so nothing happens until the control
/// sits in a Window.
/// </summary>
public class CustomMenuTitleBar : UserControl
{
    public readonly MenuItems Menu = new();

    public CustomMenuTitleBar()
    {
        Height = 31;
        Background = Colors.From(30);

        var menu = new MenuItem().Binded(MenuItem.HeaderProperty, Localized.Menu.Title);
        // Menu is a field initializer, so it already exists when the constructor body runs.
        foreach (var item in Menu.All)
        {
            var menuItem = new MenuItem().Binded(MenuItem.HeaderProperty, item.Text);
            menuItem.Click += (_, _) => item.RaiseClick();
            menu.Items.Add(menuItem);
        }

        var title = new TextBlock
        {
            Text = App.AppName,
            Foreground = Colors.Gray186,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The transparent background lets presses on the empty parts of the column start the drag,
        // not only presses on the text.
        var titleArea = new Border { Background = Colors.Transparent, Child = title }.WithRowColumn(0, 1);
        titleArea.PointerPressed += (_, e) => (VisualRoot as Window)?.BeginMoveDrag(e);

        // The menu sets no column and so takes column 0; the title column stretches and the two
        // buttons each take their own Auto column.
        Content = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto * Auto Auto"),
            Children =
            {
                new Menu { Items = { menu }, Foreground = Colors.WhiteText, VerticalAlignment = VerticalAlignment.Center },
                titleArea,
                CreateButton("—", window => window.WindowState = WindowState.Minimized).WithRowColumn(0, 2),
                CreateButton("✕", window => window.Close()).WithRowColumn(0, 3),
            },
        };
    }

    private MPButton CreateButton(string text, Action<Window> action)
    {
        var button = new MPButton
        {
            Width = 40,
            FontSize = 13,
            Background = Colors.Transparent,
            HoverBackground = Colors.MenuItemBackground,
        };
        // A key that no language file holds shows as itself, so a glyph needs no translation.
        button.Text = new LocalizedString(text);
        // The window is checked at click time, so a button outside a Window does nothing.
        button.OnClick += () => { if (VisualRoot is Window window) action(window); };
        return button;
    }

    public class MenuItems
    {
        public readonly Item Settings = new(Localized.Menu.Settings);
        public readonly Item About = new(Localized.Menu.About);
        public readonly Item SwitchAccount = new(Localized.Menu.SwitchAccount);
        public readonly Item Prices = new(Localized.Menu.Prices);
        public readonly Item FAQ = new(Localized.Menu.FAQ);
        public readonly Item Support = new(Localized.Menu.Support);
        public readonly Item TelegramChat = new(Localized.Menu.TelegramChat);

        public readonly NativeMenu NativeMenu = new();

        /// <summary>
        /// A new array is built on each read; its order sets the order of entries in both menus.
        /// </summary>
        public Item[] All => [Settings, About, SwitchAccount, Prices, FAQ, Support, TelegramChat];

        /// <summary>
        /// The native items are built once here, before any menu entry can be clicked.
        /// </summary>
        public MenuItems()
        {
            foreach (var item in All)
            {
                var nativeItem = new NativeMenuItem().Binded(NativeMenuItem.HeaderProperty, item.Text);
                nativeItem.Click += (_, _) => item.RaiseClick();
                NativeMenu.Items.Add(nativeItem);
            }
        }
    }

    public class Item
    {
        public readonly LocalizedString Text;

        public event Action Click = delegate { };

        public Item(LocalizedString text) => Text = text;

        /// <summary>
        /// Safe with no subscribers because Click starts with an empty delegate.
        /// </summary>
        public void RaiseClick() => Click();
    }
}
