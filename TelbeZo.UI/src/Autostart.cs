/*
 * Starting the desktop program with the user's session, through an XDG autostart entry in
 * $XDG_CONFIG_HOME/autostart (else ~/.config/autostart) that runs this program.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelbeZo.UI;

public static class Autostart
{
    private static string EntryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "autostart", "telbezo.desktop");

    public static bool IsEnabled => File.Exists(EntryPath);

    public static void SetEnabled(bool enabled)
    {
        if (!enabled)
        {
            if (IsEnabled) File.Delete(EntryPath);
            return;
        }

        // Under dotnet run the process is dotnet itself, so the entry names the program's dll.
        var process = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;
        var command = Path.GetFileNameWithoutExtension(process) == "dotnet"
            ? $"\"{process}\" \"{typeof(Autostart).Assembly.Location}\""
            : $"\"{process}\"";

        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        File.WriteAllText(EntryPath, $"[Desktop Entry]\nType=Application\nName={App.AppName}\nExec={command}\nX-GNOME-Autostart-enabled=true\n");
    }
}
