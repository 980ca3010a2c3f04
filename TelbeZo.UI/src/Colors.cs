/*
 * The brushes of the application's dark look, by name, and brushes made from gray or RGB values.
 * Named TelbeZo.UI.Colors so that it wins over Avalonia.Media.Colors in this namespace.
 */
using Avalonia.Media;

namespace TelbeZo.UI;

public static class Colors
{
    public static readonly SolidColorBrush DarkDarkGray = From(37);
    public static readonly SolidColorBrush Gray186 = From(186);
    public static readonly SolidColorBrush AlmostTransparentWhite = From(255, 1);
    public static readonly SolidColorBrush WhiteText = From(230);
    public static readonly SolidColorBrush MenuItemBackground = From(60);
    public static readonly SolidColorBrush Accent = From(0x72, 0xA8, 0x47);
    public static readonly SolidColorBrush White = From(255);
    public static readonly SolidColorBrush GrayButton = From(128);
    public static readonly SolidColorBrush Transparent = From(0, 0, 0, 0);

    public static SolidColorBrush From(byte gray) => From(gray, gray, gray, 255);

    public static SolidColorBrush From(byte gray, byte alpha) => From(gray, gray, gray, alpha);

    public static SolidColorBrush From(byte red, byte green, byte blue) => From(red, green, blue, 255);

    public static SolidColorBrush From(byte red, byte green, byte blue, byte alpha) => new(Color.FromArgb(alpha, red, green, blue));
}
