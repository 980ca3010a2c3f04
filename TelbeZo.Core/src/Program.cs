/*
 * Runs a console sync client: the constructor exits if another instance is found, sets up logging,
 * picks a display language, signs in (reusing a stored session when one is saved), creates the
 * sync service for that user, makes sure a root folder is mapped, starts syncing and then hands
 * the console to a background command loop. Login details and the language choice are saved in the
 * shared Settings object, so later runs skip those prompts.
 */
using TelbeZo.Core.Commands;
using Newtonsoft.Json;
using System.Collections.Immutable;
using static TelbeZo.Core.Logger;
using static TelbeZo.Core.SettingsStore;

namespace TelbeZo.Core;

internal class Program
{
    /// <summary>
    /// Shared with the console reader task, which passes it to every command.
    /// </summary>
    private readonly SyncService Service;

    static void Main()
        => new Program();

    static readonly Api Api = new Api();

    private Program()
    {
        if (Init.IsAnotherInstanceRunning(out var process))
        {
            Console.WriteLine(Localized.General.AnotherInstanceIsRunning.With(process.ProcessName));
            Environment.Exit(0);
            return;
        }

        Init.InitLogger();

        AskLanguageIfNeeded();
        var result = AuthenticateIfNeeded();

        Console.Clear();
        Log(Localized.Console.LoginSuccess.With(result.Username), useTimestamp: true);


        // .Result blocks the constructor until the service exists; its database storage is keyed
        // by the username.
        Service = SyncService.Create(result.SessionId, result.UserId, new DatabaseStorage(result.Username), CancellationToken.None).Result;
        Service.OnPathError += path => LogErr(Localized.Sync.InvalidPathChars.With(path));
        // Clearing the saved session id makes the next start prompt for login again instead of
        // reusing the expired session.
        Service.OnLoginError += () =>
        {
            LogErr(Localized.Login.SidExpired);
            Settings.SessionId = null;
            Service.Dispose();
            Environment.Exit(0);
        };

        SetupBaseDirIfNeeded(Service.Mapping);
        Service.Start(background: false);
        StartConsoleReader();
    }

    private void StartConsoleReader()
    {
        // Commands are read on a pool thread in an endless loop.
        Task.Run(() =>
        {
            while (true)
            {
                var line = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Only the lookup uses lower-cased text; the command receives the line as typed.
                var cmd = CommandHelper.Commands.GetByCommandString(line.ToLowerInvariant());

                if (cmd == null)
                {
                    Console.WriteLine(Localized.Console.CmdNotFound);
                    continue;
                }

                var result = cmd.TryExecute(line, Service);

                // A null result prints nothing; only a result whose Success is false prints its
                // error.
                if (!result?.Success ?? false)
                {
                    Console.WriteLine(result.Value.Error.Message);
                }
            }
        });
    }

    private static void AskLanguageIfNeeded()
    {
        if (Settings.Language != null)
        {
            LocalizedString.SetLocale(Settings.Language);
            return;
        }

        var locales = LocalizedString.GetLoadedLocales().OrderBy(x => x).ToImmutableArray();
        string locale;
        int index;
        string? indexString;
        do
        {
            var i = 0;
            Console.WriteLine(string.Join(", ", locales.Select(x => ++i + ": " + Localized.Lang.GetByLocale(x).ToString(x))));
            // The default in brackets is the current locale's 1-based position, or 0 if it is
            // absent, and index keeps it when the input is empty or ends; with locales en and ru
            // and current locale ru, the prompt shows (2).
            Console.Write("(" + (index = locales.IndexOf(LocalizedString.Locale) + 1) + ") > ");
            indexString = Console.ReadLine();
            if (indexString == null || indexString.Length == 0)
            {
                locale = LocalizedString.Locale;
                break;
            }
        }
        while (!int.TryParse(indexString, out index) || index < 0 || index > locales.Length);

        // Index 0 keeps the current locale; otherwise the number picks from the sorted list.
        if (index == 0) locale = LocalizedString.Locale;
        else locale = locales[index - 1];

        LocalizedString.SetLocale(locale);

        Settings.Language = locale;
    }

    private static LoginResult AuthenticateIfNeeded()
    {
        var result = TryAuthenticate();
        // Recurses until a login succeeds; the colour is reset to white, not to its earlier value.
        if (!result)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(Localized.General.LoginError + ": " + result.Error.Message);
            Console.ForegroundColor = ConsoleColor.White;
            return AuthenticateIfNeeded();
        }
        return result.Result;
    }

    private static OperationResult<LoginResult> TryAuthenticate()
    {
        // With all three values stored, the saved session is reused with no network call.
        if (!string.IsNullOrWhiteSpace(Settings.SessionId) &&
            !string.IsNullOrWhiteSpace(Settings.UserId) &&
            !string.IsNullOrWhiteSpace(Settings.Username))
        {
            return new LoginResult(Settings.Username, Settings.UserId, Settings.SessionId);
        }

        Console.WriteLine(Localized.Console.ChooseLoginType);
        Console.Write("(1) > ");

        var logins = (LoginType[])Enum.GetValues(typeof(LoginType));
        var indexString = Console.ReadLine();

        int typeIndex;

        if (string.IsNullOrEmpty(indexString)) typeIndex = 1;
        else
        {
            if (!int.TryParse(indexString, out typeIndex)) return TryAuthenticate();
            // Option 1 is email and password, and options 2 to Length + 1 map to LoginType values
            // in enum order: with three values, 4 selects logins[2]. Bad input restarts the
            // prompt.
            if (typeIndex < 1 || typeIndex > logins.Length + 1) return TryAuthenticate();
        }

        OperationResult<LoginResult> result;

        if (typeIndex == 1)
        {
            Console.Write(Localized.Login.Email + ": ");
            var login = Console.ReadLine();
            if (login == null || login.Length == 0) return TryAuthenticate();

            Console.Write(Localized.Login.Password + ": ");
            var password = Console.ReadLine();
            if (password == null || password.Length == 0) return TryAuthenticate();

            Console.WriteLine(Localized.Login.Loading);

            result = Api.AuthenticateAsync(login, password, CancellationToken.None, "#compatibility", "#compatibility").Result;
        }
        else
        {
            // This returns a link to show the user and a pending task that later completes with
            // the login result, which .Result waits for.
            var linkResult = Api.GetExternalAuthLink(logins[typeIndex - 2], CancellationToken.None).Result;

            if (!linkResult)
            {
                result = linkResult.Error;
            }
            else
            {
                Console.WriteLine(Localized.Console.ExternalLink.With(linkResult.Result.Item1));
                Console.WriteLine(Localized.Login.Waiting);

                result = linkResult.Result.Item2.Task.Result;
            }
        }

        if (!result)
        {
            // An HTTP error with status OK is reported as a wrong login or password; other errors
            // pass through unchanged.
            OperationError error = result.Error is HttpOperationError http
                ? http.StatusCode != System.Net.HttpStatusCode.OK
                    ? (OperationError)http
                    : new LocalizedOperationError(Localized.Login.WrongLoginPassword)
                : result.Error;
            return error;
        }

        Settings.SessionId = result.Result.SessionId;
        Settings.UserId = result.Result.UserId;
        Settings.Username = result.Result.Username;

        return result;
    }

    private static void SetupBaseDirIfNeeded(Mapping mapping)
    {
        if (mapping.RootSpecified)
        {
            return;
        }

        Console.WriteLine(Localized.Sync.BaseDirNotSpecified);

        // End of input throws; an empty reply is either declined or fails in CreateDirectory and
        // is caught below, and both cases ask again.
        var path = Console.ReadLine()?.Trim();
        if (path == null) throw new NullReferenceException("path is null");

        if (!Directory.Exists(path))
        {
            try
            {
                Console.Write(Localized.Sync.DirDoesNotExists + " > ");
                var resp = Console.ReadLine()?.ToLowerInvariant();

                // Accepts y or the Cyrillic д as yes; any other answer asks for a path again.
                if (resp == "y" || resp == "д")
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // Each retry returns right after recursing, so only the innermost call writes
                    // the mapping.
                    SetupBaseDirIfNeeded(mapping);
                    return;
                }
            }
            catch
            {
                Console.Write(Localized.Dir.CouldNotCreate);
                SetupBaseDirIfNeeded(mapping);
                return;
            }
        }

        mapping["/"] = path;
        mapping.SetSyncState("/", true);
    }
}
