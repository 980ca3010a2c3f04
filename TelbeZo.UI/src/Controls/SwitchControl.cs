/*
 * A clickable on/off switch drawn with SvgImage. UpdateIcon picks the on or off icon and paints
 * every path with one of four brushes chosen by IsToggled and IsEnabled. Toggle, enabled, size and
 * colour changes all redraw it, and Unenablable makes hovering show it as enabled.
 */
using Avalonia;
using Avalonia.Media;
using System;
using TelbeZo.Core;

namespace TelbeZo.UI.Controls;

public class SwitchControl : ClickableControl
{
    /// <summary>
    /// Raised for every change of IsToggled, including changes made from code. OnUserToggle is
    /// raised only after a click, and after this event.
    /// </summary>
    public event Action<bool> OnToggle = (bool _) => { };
    private bool _IsToggled;
    public bool Unenablable = false;
    private readonly SvgImage Icon;
    public bool IsToggled
    {
        get => _IsToggled;
        set
        {
            if (_IsToggled == value)
                return;
            _IsToggled = value;
            OnToggle(value);
            UpdateIcon();
        }
    }
    public readonly Bindable<bool> BIsEnabled = new(true);
    public new bool IsEnabled
    {
        get { return BIsEnabled.Value; }
        set { BIsEnabled.Value = value; }
    }
    private SolidColorBrush _MainColor;
    private SolidColorBrush _SecondaryColor;

    private SolidColorBrush _MainDisabledColor;
    private SolidColorBrush _SecondaryDisabledColor;
    public event Action<bool> OnUserToggle = (bool _) => { };
    public SolidColorBrush MainColor { get => _MainColor; set { _MainColor = value; UpdateIcon(); } }
    public SolidColorBrush SecondaryColor { get => _SecondaryColor; set { _SecondaryColor = value; UpdateIcon(); } }
    public SolidColorBrush MainDisabledColor { get => _MainDisabledColor; set { _MainDisabledColor = value; UpdateIcon(); } }
    public SolidColorBrush SecondaryDisabledColor { get => _SecondaryDisabledColor; set { _SecondaryDisabledColor = value; UpdateIcon(); } }
    public SwitchControl()
    {
        Width = 40;
        Height = 18;
        // Icon must exist before the first UpdateIcon, which reads its paths.
        Content = Icon = new SvgImage(){ Stretch = Stretch.Uniform};
        UpdateIcon();
        OnClick += () =>
        {
            IsToggled = !IsToggled;
            OnUserToggle(IsToggled);
        };

        BIsEnabled.Changed += (_, _) => UpdateIcon();
        this.GetObservable(WidthProperty).Subscribe(_ => UpdateIcon());
        this.GetObservable(HeightProperty).Subscribe(_ => UpdateIcon());
        MainColor = Colors.Accent;
        SecondaryColor = Colors.GrayButton;

        // The field already holds false, so setting false directly would return early. Going
        // through true runs the setter twice and leaves the switch drawn in the off state.
        IsToggled = true;
        IsToggled = false;

        bool prevenabled = IsEnabled;

        BIsEnabled.Changed += (oldv, newv) => { prevenabled = newv; };
        // Setting IsEnabled to true fires the recorder above and overwrites prevenabled, so the
        // old value is saved and put back. A disabled switch thus looks enabled while hovered and
        // returns to disabled on leave.
        PointerEntered += (_, _) => { if (Unenablable) { var t = prevenabled; IsEnabled = true; prevenabled = t; } };
        PointerExited += (_, _) => { if (Unenablable) { IsEnabled = prevenabled; } };
    }

    private void UpdateIcon()
    {
        Icon.Source = IsToggled ? "img.toggle-on.svg" : "img.toggle-off.svg";
        var color = IsEnabled ? (IsToggled ? MainColor : SecondaryColor) : (IsToggled ? MainDisabledColor : SecondaryDisabledColor);
        foreach (var path in Icon.Children)
            path.Fill = color;
    }
}
