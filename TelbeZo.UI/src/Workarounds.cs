/*
 * Makes a window show itself as soon as its Initialized event fires.
 */
using Avalonia.Controls;

namespace TelbeZo.UI;

public static class Workarounds
{
    public static void FixStartupLocation(this Window window)
    {
        window.Initialized += (_, _) =>
        {
            window.Show();
        };
    }
}
