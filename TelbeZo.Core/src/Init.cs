/*
 * Start-up steps shared by the console and the desktop program. Both use one config folder, so a
 * start writes its process id to a file there, and a later start finds the first one by it while
 * that process lives.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TelbeZo.Core;

public static class Init
{
    private static readonly string InstancePath = Path.Combine(SettingsStore.ConfigDirectory, "instance.pid");
    private static readonly string LogPath = Path.Combine(SettingsStore.ConfigDirectory, "log.txt");

    /// <summary>
    /// True, with that process, when the id written by the last start belongs to a live process
    /// other than this one; otherwise this process writes its own id and the answer is false.
    /// </summary>
    public static bool IsAnotherInstanceRunning([NotNullWhen(true)] out Process? process)
    {
        if (File.Exists(InstancePath) && int.TryParse(File.ReadAllText(InstancePath), out var id) && id != Environment.ProcessId)
        {
            try
            {
                process = Process.GetProcessById(id);
                if (!process.HasExited) return true;
            }
            catch (ArgumentException) { }
        }

        File.WriteAllText(InstancePath, Environment.ProcessId.ToString());
        process = null;
        return false;
    }

    public static void InitLogger() => Logger.OpenFile(LogPath);

    public static string GetVersion() => typeof(Init).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
