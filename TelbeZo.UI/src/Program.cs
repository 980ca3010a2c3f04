/*
 * Entry point that starts Avalonia with either the real arguments or, when another copy is
 * running, a two-item list holding the exit marker and that copy's file path or process name,
 * which App reads to show its prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;

using TelbeZo.Core;

namespace TelbeZo.UI;

static class Program
{
    public static IReadOnlyList<string> Args { get; private set; }

    public const string ExitArgument = "exit";

    public static void Main(string[] args)
    {
        // Only the first copy initializes the logger; a second copy starts the UI without it.
        if (Init.IsAnotherInstanceRunning(out var process))
        {
            // Looks for a loaded module whose path contains TelbeZo so that a full path can be
            // shown, and falls back to the process name.
            var processModule = process.Modules.Cast<System.Diagnostics.ProcessModule>().FirstOrDefault(x => x.FileName?.Contains("TelbeZo") ?? false);
            args = new[] { ExitArgument, processModule?.FileName ?? process.ProcessName };
            Args = args;
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

            return;
        }

        Init.InitLogger();

        Args = args;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .With(new X11PlatformOptions { UseDBusMenu = true })
                     .LogToTrace();
}
