/*
 * The application's dark look, set over the Simple theme at start, and the helpers that reach
 * into a control's template to restyle its parts.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace TelbeZo.UI;

public static class MainTheme
{
    public static void Apply(IResourceDictionary resources, Styles styles)
    {
        resources["ThemeBackgroundBrush"] = Colors.DarkDarkGray;
        resources["ThemeForegroundBrush"] = Colors.WhiteText;
        resources["ThemeControlLowBrush"] = Colors.From(52);
        resources["ThemeControlMidBrush"] = Colors.MenuItemBackground;
        resources["ThemeControlHighBrush"] = Colors.From(80);
        resources["ThemeBorderLowBrush"] = Colors.From(105);
        resources["ThemeBorderMidBrush"] = Colors.From(120);
        resources["ThemeAccentBrush"] = Colors.Accent;
        resources["HighlightBrush"] = Colors.Accent;

        AddStyle<Window>(styles, ("ThemeBackgroundBrush", Colors.DarkDarkGray));
    }

    /// <summary>
    /// The visual descendants of the control that are of type T.
    /// </summary>
    public static IEnumerable<T> FindChildren<T>(Control control) => control.GetVisualDescendants().OfType<T>();

    /// <summary>
    /// Adds a style for T that sets the given resources.
    /// </summary>
    public static void AddStyle<T>(Styles styles, params (string key, IBrush brush)[] resources) where T : StyledElement
    {
        var style = new Style(x => x.OfType<T>());
        foreach (var (key, brush) in resources)
            style.Resources[key] = brush;
        styles.Add(style);
    }
}
