/*
 * Builds a notice whose content is a two-column grid. A dark rounded border spans both columns
 * behind a LoadCircle in the first column and a localized text in the second. The control starts
 * fully transparent and fades in over 250 ms.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelbeZo.Core;
using System;

namespace TelbeZo.UI.Controls;

public class InternetErrorNotification : UserControl
{

    public InternetErrorNotification ()
    {
        Opacity = 0;
        Transitions = new()
        {
            new DoubleTransition()
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(250),

            }
        };
        // Posted to the UI thread so the change to 1 happens after the constructor returns, which
        // gives the opacity transition above a change from 0 to animate.
        Dispatcher.UIThread.Post(() => Opacity = 1, DispatcherPriority.Normal);

        Border border = new ()
        {
            Background = Colors.DarkDarkGray,
            CornerRadius = new CornerRadius(4),
        };

        TextBlock textBlock = new ()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Colors.WhiteText,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 30, 0),
        };

        LocaleBind.Bind(textBlock, TextBlock.TextProperty, Localized.General.NoInternet);

        // Border is listed first so it is drawn beneath the circle and text. Neither it nor the
        // LoadCircle is given a column, so both sit in column 0.
        Grid grid = new Grid
        {
            ColumnDefinitions = new()
            {
                new ColumnDefinition(1, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Auto),
            },
            Children =
            {
                border,
                new LoadCircle(
                    Colors.From(0x66, 0xFF),
                    Colors.Accent
                )
                {
                    Margin = new Thickness(30, 0, 15, 0),
                },
                textBlock,
            },
        };

        Grid.SetColumn(textBlock, 1);

        Grid.SetColumnSpan(border, 2);

        Content = grid;
    }

}
