/*
 * Writes lines to the console, in a colour and with a timestamp when asked, and to the log file
 * that Init.InitLogger opens. Settings.LogLevel decides what reaches the file: None nothing, Basic
 * the lines marked for the file and every error, All every line.
 */
namespace TelbeZo.Core;

public static class Logger
{
    private static readonly object Lock = new();
    private static StreamWriter? File;

    internal static void OpenFile(string path)
    {
        lock (Lock) File = new StreamWriter(path, append: true) { AutoFlush = true };
    }

    public static void Log(string text, bool useTimestamp = false, bool toFile = false)
        => Write(null, text, useTimestamp, toFile);

    public static void Log(ConsoleColor color, string text, bool useTimestamp, bool toFile)
        => Write(color, text, useTimestamp, toFile);

    public static void LogErr(string text) => Write(ConsoleColor.Red, text, true, true);

    public static void LogErr(OperationError error) => LogErr(error.Message);

    private static void Write(ConsoleColor? color, string text, bool useTimestamp, bool toFile)
    {
        var line = useTimestamp ? $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}" : text;

        lock (Lock)
        {
            var previous = Console.ForegroundColor;
            if (color is not null) Console.ForegroundColor = color.Value;
            Console.WriteLine(line);
            if (color is not null) Console.ForegroundColor = previous;

            var level = SettingsStore.Settings.LogLevel;
            if (level == LogLevel.All || (level == LogLevel.Basic && toFile))
                File?.WriteLine(useTimestamp ? line : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}");
        }
    }
}
