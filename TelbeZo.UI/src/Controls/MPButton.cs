/*
 * A clickable control that shows text on a rounded border. While enabled, the border brush
 * switches between Background and HoverBackground as the pointer enters and leaves; while
 * disabled, it shows HoverBackground with gray text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TelbeZo.Core;
using System;

namespace TelbeZo.UI.Controls;

public class MPButton : ClickableControl {
    private IBrush _Background;
    private readonly TextBlock TextBlock;
    private readonly Border Border;
    public LocalizedString Text { set { LocaleBind.Bind(TextBlock, TextBlock.TextProperty, value); } }
    public FontWeight FontWeight { get { return TextBlock.FontWeight; } set { TextBlock.FontWeight = value; } }
    public double FontSize { get { return TextBlock.FontSize; } set { TextBlock.FontSize = value; } }
    /// <summary>
    /// The chosen brush is kept in _Background so that leaving hover or re-enabling can restore it
    /// after Border.Background has been swapped.
    /// </summary>
    public IBrush Background { get { return _Background; } set { 
        _Background = value;
        Border.Background = IsEnabled ? value : HoverBackground;
    } }
    /// <summary>
    /// A plain field read only when an event fires, so changing it does not repaint a border that
    /// already shows the old brush.
    /// </summary>
    public IBrush HoverBackground = Colors.DarkDarkGray;
    public MPButton() {
        TextBlock = new TextBlock() {
            Foreground = Colors.White,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Border = new Border() {
            CornerRadius = new CornerRadius(5),
            Child = TextBlock,
        };

        Content = Border;

        Background = Colors.Accent;

        PointerEntered += (_, _) => {
            if (IsEnabled)
                Border.Background = HoverBackground;
        };
        PointerExited += (_, _) => {
            if (IsEnabled)
                Border.Background = Background;
        };

        // The observable reports the current value on subscribe, so the starting colours are
        // applied here as well as on every later change.
        this.GetObservable(InputElement.IsEnabledProperty).Subscribe(v => {
            Border.Background = v ? Background : HoverBackground;
            TextBlock.Foreground = v ? Colors.White : Colors.GrayButton;
        });
    }
}
