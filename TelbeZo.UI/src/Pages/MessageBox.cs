/*
 * Shows a text message above a row of buttons, each reporting its own value of T through OnClick.
 * Closing the window any other way reports the constructor's closeresult. A button clears OnClick
 * before closing, so each box reports exactly one result. OkMessageBox is the single-button form,
 * with null results.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TelbeZo.Core;
using TelbeZo.UI.Controls;
using System;

namespace TelbeZo.UI.Pages;

public class MessageBox<T> : Window
{
    public Action<T>? OnClick;
    private readonly TextBlock TextBlock;
    private readonly Grid Grid;

    public string? Text
    {
        get => TextBlock.Text;
        set => TextBlock.Text = value;
    }

    public MessageBox(T closeresult)
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Workarounds.FixStartupLocation(this);
        Background = Colors.DarkDarkGray;
        CanResize = false;
        // After a button press OnClick is already null, so closing reports nothing more.
        Closed += (_,_) => { OnClick?.Invoke(closeresult); };

        TextBlock = new()
        {
            Margin = new(20, 10),
            Foreground = Colors.From(210, 255),
            FontSize = 14,
        };
        Grid = new()
        {
            ColumnDefinitions = { new() },
            RowDefinitions = { new(4, GridUnitType.Star), new(3, GridUnitType.Star) },
            Children = { TextBlock }
        };
        TextBlock.SetValue(Grid.ColumnSpanProperty, 2);
        Content = Grid;
    }

    public MessageBox<T> WithButton(LocalizedString text, T result, Action<MBMPButton>? modifybtnfunc = null)
    {
        var btn = AddButton(text, result);
        modifybtnfunc?.Invoke(btn);
        return this;
    }

    public MBMPButton AddButton(LocalizedString text, T result)
    {
        var btn = new MBMPButton(text, () => { OnClick?.Invoke(result); OnClick = null; Close(); });
        Grid.Children.Add(btn);
        // Children include the TextBlock, so button n goes to column n-1. The first button reuses
        // the existing column, and each later one adds a column; for example, the second button
        // sees a count of 3, adds a column and lands in column 1.
        if (Grid.Children.Count != 2) Grid.ColumnDefinitions.Add(new());
        btn.SetValue(Grid.RowProperty, 1);
        btn.SetValue(Grid.ColumnProperty, Grid.Children.Count - 2);
        return btn;
    }

    public class MBMPButton : MPButton
    {
        public MBMPButton(LocalizedString text, Action onClick)
        {
            Text = text;
            OnClick += onClick;
            Margin = new(10);
            Foreground = Colors.From(210, 255);
            Background = Colors.MenuItemBackground;
            HoverBackground = Colors.From(113, 168, 79);
        }
    }
}

public class OkMessageBox : MessageBox<object>
{
    public OkMessageBox() : base(null!)
    {
        // Close and button results are both null, so OnClick only learns that the box was
        // dismissed.
        AddButton(Localized.General.Ok, null!).MaxWidth = 100;
    }
}
