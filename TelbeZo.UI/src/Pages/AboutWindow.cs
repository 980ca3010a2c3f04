/*
 * Builds a fixed-size about window in code, stacking the embedded icon, the app title with version
 * and a close button in a three-row grid. The window title follows language changes through the
 * locale binding, while the version text is set only once.
 */
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia;

using TelbeZo.UI.Controls;

using TelbeZo.Core;

namespace TelbeZo.UI.Pages;

public class AboutWindow : Window
{
    public AboutWindow()
    {
        // The window shows itself once it is initialized, so callers need not call Show.
        this.FixStartupLocation();

        // Equal min and max values pin the size at 250 by 280, which leaves 220 by 240 inside the
        // padding for the 198 pixels of grid rows.
        MaxWidth = MinWidth = 250;
        MaxHeight = MinHeight = 280;
        Padding = new(15, 20);
        Background = Colors.DarkDarkGray;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        this.Bind(TitleProperty, Core.Localized.General.About);

        // No row is set for the image, so it stays in row 0, which is 128 pixels high.
        var image = new Image
        {
            Source = new Bitmap(Resource.LoadStream(typeof(Mapping).Assembly, "img.icon.ico"))
        };

        var versionText = new TextBlock
        {
            Margin = new Avalonia.Thickness(0, 20),
            Foreground = Colors.WhiteText,
            FontSize = 14,
            Text = App.AppName
        };

        var closeButton = new MPButton
        {
            Width = 100,
            FontSize = 14,
            Foreground = Colors.WhiteText,
            Text = Core.Localized.General.Close,
            Background = Colors.MenuItemBackground,
            HoverBackground = Colors.From(113, 168, 79)
        };

        // Close is used directly as the click handler.
        closeButton.OnClick += Close;

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(128, GridUnitType.Pixel),
                new RowDefinition(50, GridUnitType.Pixel),
                new RowDefinition(20, GridUnitType.Pixel),
            },
            Children =
            {
                image,
                versionText,
                closeButton,
            },
        };

        Grid.SetRow(versionText, 1);
        Grid.SetRow(closeButton, 2);

        Content = grid;
    }
}
