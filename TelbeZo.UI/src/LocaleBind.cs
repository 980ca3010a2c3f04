/*
 * Ties an Avalonia property to localized text: the value is set at once and set again each time
 * the language changes.
 */
using Avalonia;
using Avalonia.Controls;

using TelbeZo.Core;

namespace TelbeZo.UI;

public static class LocaleBind
{
    public static void Bind(this AvaloniaObject obj, AvaloniaProperty property, LocalizedString text)
    {
        obj[property] = text.ToString();

        LocalizedString.ChangeLangWeakEvent.Subscribe(obj, () =>
        {
            obj[property] = text.ToString();
        });
    }

    /// <summary>
    /// Returns the same object, so the binding can sit inside an expression or an initializer
    /// chain.
    /// </summary>
    public static T Binded<T>(this T obj, AvaloniaProperty property, LocalizedString text) where T : AvaloniaObject
    {
        obj.Bind(property, text);

        return obj;
    }

    public static TextBlock Binded(this TextBlock obj, LocalizedString text) => obj.Binded(TextBlock.TextProperty, text);
}
