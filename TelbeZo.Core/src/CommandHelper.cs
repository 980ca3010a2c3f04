/*
 * The commands that the console program reads while it runs, one for each control that
 * SyncService offers. A command is found by the first word of the line; the rest of the line is
 * its argument. TryExecute prints what the command has to say and returns null or a success, or
 * a failure for the caller to print.
 */
namespace TelbeZo.Core.Commands;

public class Command
{
    /// <summary>
    /// Compared exactly, with case, against the first word of the line.
    /// </summary>
    public readonly string Name;
    public readonly LocalizedString Description;
    /// <summary>
    /// Gets the argument text and the service. It returns null when there is nothing to report.
    /// </summary>
    private readonly Func<string, SyncService, OperationResult?> Action;

    public Command(string name, LocalizedString description, Func<string, SyncService, OperationResult?> action)
    {
        Name = name;
        Description = description;
        Action = action;
    }

    public OperationResult? TryExecute(string line, SyncService service)
    {
        // Example: "enable  /My Trips" has its first space at 6. [7..] gives " /My Trips", which
        // trims to "/My Trips". A one-word line has no space and gets an empty argument.
        var separator = line.Trim().IndexOf(' ');
        return Action(separator < 0 ? string.Empty : line.Trim()[(separator + 1)..].Trim(), service);
    }
}

public class CommandCollection : List<Command>
{
    /// <summary>
    /// For a blank line the first word is "", so nothing matches and the result is null.
    /// </summary>
    public Command? GetByCommandString(string line)
        => this.FirstOrDefault(x => x.Name == line.Trim().Split(' ')[0]);
}

public static class CommandHelper
{
    /// <summary>
    /// The help entry reads Commands only when it runs, after this field has been assigned.
    /// </summary>
    public static readonly CommandCollection Commands =
    [
        new("help", Localized.Console.HelpHelp, (_, _) =>
        {
            // Concatenation converts each Description to text in the current locale.
            foreach (var command in Commands!) Console.WriteLine(command.Name + " - " + command.Description);
            return null;
        }),
        new("sync", Localized.Console.SyncHelp, (_, service) =>
        {
            service.StartSync();
            return null;
        }),
        new("stop", Localized.Console.StopHelp, (_, service) =>
        {
            service.StopSync();
            return null;
        }),
        new("pause", Localized.Console.PauseHelp, (_, service) =>
        {
            // The Bindable raises Changed only if the value differs, but the message is printed
            // either way.
            service.IsPaused.Value = true;
            Console.WriteLine(Localized.Console.Paused);
            return null;
        }),
        new("resume", Localized.Console.ResumeHelp, (_, service) =>
        {
            service.IsPaused.Value = false;
            Console.WriteLine(Localized.Console.Resumed);
            return null;
        }),
        new("dirs", Localized.Console.DirsHelp, (_, service) =>
        {
            // .Result blocks the console thread until the server answers.
            var dirs = service.GetDirectories(CancellationToken.None).Result;
            if (!dirs) return dirs.Error;

            // "-" marks a folder with no mapped folder above it. Yes or No comes from the sync
            // state of the closest mapped folder.
            foreach (var dir in dirs.Result)
                Console.WriteLine(Localized.Console.DirLine.With(dir.Path, service.Mapping[dir.Path] ?? "-", service.Mapping.GetClosestDir(dir.Path).SyncEnabled ? Localized.General.Yes : Localized.General.No));
            return null;
        }),
        new("enable", Localized.Console.EnableHelp, (folder, service) => SetSyncState(folder, service, true)),
        new("disable", Localized.Console.DisableHelp, (folder, service) => SetSyncState(folder, service, false)),
        new("exit", Localized.Console.ExitHelp, (_, service) =>
        {
            service.Dispose();
            // Environment.Exit does not return. The return that follows only satisfies the
            // delegate type.
            Environment.Exit(0);
            return null;
        }),
    ];

    private static OperationResult SetSyncState(string folder, SyncService service, bool enabled)
    {
        // Empty when enable or disable is typed with no folder after it.
        if (folder.Length == 0) return new LocalizedOperationError(Localized.Console.FolderNotGiven);

        var dirs = service.GetDirectories(CancellationToken.None).Result;
        if (!dirs) return dirs.Error;
        // The name must equal a server path exactly, including case.
        if (!dirs.Result.Any(x => x.Path == folder)) return new LocalizedOperationError(Localized.Console.FolderNotFound, folder);

        service.Mapping.SetSyncState(folder, enabled);
        Console.WriteLine((enabled ? Localized.Console.FolderEnabled : Localized.Console.FolderDisabled).With(folder));
        return OperationResult.SuccessResult;
    }
}
