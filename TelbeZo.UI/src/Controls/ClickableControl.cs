/*
 * A control that raises OnClick when the left button is pressed and released over it. Its
 * transparent background makes the whole control take the click, not only its painted pixels.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace TelbeZo.UI.Controls;

public class ClickableControl : UserControl
{
    public event Action OnClick = delegate { };

    private bool Pressed;

    public ClickableControl()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        Background = Colors.Transparent;

        PointerPressed += (_, e) =>
        {
            Pressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
            e.Handled |= Pressed;
        };
        PointerReleased += (_, e) =>
        {
            if (Pressed && e.InitialPressMouseButton == MouseButton.Left && new Rect(Bounds.Size).Contains(e.GetPosition(this)))
                OnClick();
            Pressed = false;
        };
    }
}
