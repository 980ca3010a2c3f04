/*
 * The texts of the program, by area. Each member names its key in the language files under
 * res/lang; Lang holds the name of each loaded language.
 */
namespace TelbeZo.Core.Localized;

/// <summary>
/// Each field stores only a key; the text is looked up every time the value is turned into a
/// string. So after LocalizedString.SetLocale, the same field yields the new language with no field
/// reassigned.
/// </summary>
public static class General
{
    public static readonly LocalizedString AnotherInstanceIsRunning = new("General.AnotherInstanceIsRunning");
    public static readonly LocalizedString LoginError = new("General.LoginError");
    public static readonly LocalizedString NoInternet = new("General.NoInternet");
    public static readonly LocalizedString ServerError = new("General.ServerError");
    /// <summary>
    /// Yes and No are printed by the dirs command as the sync state of each folder.
    /// </summary>
    public static readonly LocalizedString Yes = new("General.Yes");
    public static readonly LocalizedString No = new("General.No");
    public static readonly LocalizedString Ok = new("General.Ok");
    public static readonly LocalizedString Quit = new("General.Quit");
    public static readonly LocalizedString ContinueLoading = new("General.ContinueLoading");
    public static readonly LocalizedString About = new("General.About");
    public static readonly LocalizedString Close = new("General.Close");
}

/// <summary>
/// Inside TelbeZo.Core.Localized, the name Console means this class and hides System.Console, so
/// code in this namespace must write System.Console to reach the terminal. CommandHelper reaches
/// these fields as Localized.Console.
/// </summary>
public static class Console
{
    public static readonly LocalizedString ChooseLoginType = new("Console.ChooseLoginType");
    public static readonly LocalizedString CmdNotFound = new("Console.CmdNotFound");
    public static readonly LocalizedString ExternalLink = new("Console.ExternalLink");
    public static readonly LocalizedString LoginSuccess = new("Console.LoginSuccess");
    /// <summary>
    /// HelpHelp through ExitHelp are the Descriptions of the commands of the same name in
    /// CommandHelper.Commands. The help command prints each one after the command name and " - ".
    /// </summary>
    public static readonly LocalizedString HelpHelp = new("Console.HelpHelp");
    public static readonly LocalizedString SyncHelp = new("Console.SyncHelp");
    public static readonly LocalizedString StopHelp = new("Console.StopHelp");
    public static readonly LocalizedString PauseHelp = new("Console.PauseHelp");
    public static readonly LocalizedString ResumeHelp = new("Console.ResumeHelp");
    public static readonly LocalizedString DirsHelp = new("Console.DirsHelp");
    public static readonly LocalizedString EnableHelp = new("Console.EnableHelp");
    public static readonly LocalizedString DisableHelp = new("Console.DisableHelp");
    public static readonly LocalizedString ExitHelp = new("Console.ExitHelp");
    /// <summary>
    /// Printed by pause and resume after setting IsPaused, even when the state was already the
    /// same.
    /// </summary>
    public static readonly LocalizedString Paused = new("Console.Paused");
    public static readonly LocalizedString Resumed = new("Console.Resumed");
    /// <summary>
    /// Returned as an error when enable or disable gets no folder argument.
    /// </summary>
    public static readonly LocalizedString FolderNotGiven = new("Console.FolderNotGiven");
    /// <summary>
    /// Returned together with the folder name when no server directory has that exact path.
    /// </summary>
    public static readonly LocalizedString FolderNotFound = new("Console.FolderNotFound");
    /// <summary>
    /// FolderEnabled and FolderDisabled are filled through With with the folder as the only
    /// argument. A text in any language file that uses a placeholder above {0} makes string.Format
    /// throw FormatException.
    /// </summary>
    public static readonly LocalizedString FolderEnabled = new("Console.FolderEnabled");
    public static readonly LocalizedString FolderDisabled = new("Console.FolderDisabled");
    /// <summary>
    /// Filled with three values: the remote path, the local path or "-", and the Yes or No text. So
    /// its texts may use {0} to {2}.
    /// </summary>
    public static readonly LocalizedString DirLine = new("Console.DirLine");
}

/// <summary>
/// Language names, stored in the language files like any other text under the key "Lang." plus a
/// locale.
/// </summary>
public static class Lang
{
    /// <summary>
    /// For example, "de-DE" gives the key "Lang.de-DE". It is looked up in the current locale, then
    /// en-US; if neither holds it, the key itself is shown.
    /// </summary>
    public static LocalizedString GetByLocale(string locale) => new("Lang." + locale);

    /// <summary>
    /// One entry for each embedded language file, in the key order of the loaded texts. The query
    /// is lazy and runs again on each enumeration.
    /// </summary>
    public static IEnumerable<LocalizedString> GetAll() => LocalizedString.GetLoadedLocales().Select(GetByLocale);
}

/// <summary>
/// Texts of the sign-in form and its messages.
/// </summary>
public static class Login
{
    public static readonly LocalizedString Email = new("Login.Email");
    public static readonly LocalizedString Password = new("Login.Password");
    public static readonly LocalizedString Loading = new("Login.Loading");
    public static readonly LocalizedString Waiting = new("Login.Waiting");
    public static readonly LocalizedString WrongLoginPassword = new("Login.WrongLoginPassword");
    public static readonly LocalizedString SidExpired = new("Login.SidExpired");
    public static readonly LocalizedString WindowTitle = new("Login.WindowTitle");
    public static readonly LocalizedString SignIn = new("Login.SignIn");
    public static readonly LocalizedString SignInWith = new("Login.SignInWith");
    public static readonly LocalizedString EmptyField = new("Login.EmptyField");
}

/// <summary>
/// Texts about the sync run and its status, and the labels of its controls.
/// </summary>
public static class Sync
{
    public static readonly LocalizedString BaseDirNotSpecified = new("Sync.BaseDirNotSpecified");
    public static readonly LocalizedString DirDoesNotExists = new("Sync.DirDoesNotExists");
    public static readonly LocalizedString CheckError = new("Sync.CheckError");
    public static readonly LocalizedString CouldNotGetUrl = new("Sync.CouldNotGetUrl");
    public static readonly LocalizedString FileDownloadError = new("Sync.FileDownloadError");
    public static readonly LocalizedString FileDownloadStarted = new("Sync.FileDownloadStarted");
    public static readonly LocalizedString FileDownloadSuccess = new("Sync.FileDownloadSuccess");
    public static readonly LocalizedString InvalidPath = new("Sync.InvalidPath");
    public static readonly LocalizedString InvalidPathChars = new("Sync.InvalidPathChars");
    public static readonly LocalizedString ServiceStarted = new("Sync.ServiceStarted");
    public static readonly LocalizedString ServiceStopped = new("Sync.ServiceStopped");
    public static readonly LocalizedString SyncStarted = new("Sync.SyncStarted");
    public static readonly LocalizedString SyncEnded = new("Sync.SyncEnded");
    public static readonly LocalizedString StatusChecking = new("Sync.StatusChecking");
    public static readonly LocalizedString StatusFound = new("Sync.StatusFound");
    public static readonly LocalizedString StatusProgress = new("Sync.StatusProgress");
    public static readonly LocalizedString StatusEnded = new("Sync.StatusEnded");
    public static readonly LocalizedString StatusFailed = new("Sync.StatusFailed");
    public static readonly LocalizedString StatusStopped = new("Sync.StatusStopped");
    public static readonly LocalizedString StatusPaused = new("Sync.StatusPaused");
    public static readonly LocalizedString StatusResumed = new("Sync.StatusResumed");
    public static readonly LocalizedString SyncNow = new("Sync.SyncNow");
    public static readonly LocalizedString Stop = new("Sync.Stop");
    public static readonly LocalizedString Pause = new("Sync.Pause");
    public static readonly LocalizedString Resume = new("Sync.Resume");
}

/// <summary>
/// Texts about folders and their local mapping.
/// </summary>
public static class Dir
{
    public static readonly LocalizedString CouldNotCreate = new("Dir.CouldNotCreate");
    public static readonly LocalizedString LocalRoot = new("Dir.LocalRoot");
    public static readonly LocalizedString Apply = new("Dir.Apply");
    public static readonly LocalizedString FilesSize = new("Dir.FilesSize");
    public static readonly LocalizedString NewDirectory = new("Dir.NewDirectory");
}

/// <summary>
/// Unit labels for file sizes, from bytes up to terabytes.
/// </summary>
public static class FileSize
{
    public static readonly LocalizedString B = new("FileSize.B");
    public static readonly LocalizedString KB = new("FileSize.KB");
    public static readonly LocalizedString MB = new("FileSize.MB");
    public static readonly LocalizedString GB = new("FileSize.GB");
    public static readonly LocalizedString TB = new("FileSize.TB");
}

/// <summary>
/// Texts of the menu entries.
/// </summary>
public static class Menu
{
    public static readonly LocalizedString Open = new("Menu.Open");
    public static readonly LocalizedString Close = new("Menu.Close");
    public static readonly LocalizedString Title = new("Menu.Title");
    public static readonly LocalizedString Settings = new("Menu.Settings");
    public static readonly LocalizedString About = new("Menu.About");
    public static readonly LocalizedString SwitchAccount = new("Menu.SwitchAccount");
    public static readonly LocalizedString Prices = new("Menu.Prices");
    public static readonly LocalizedString FAQ = new("Menu.FAQ");
    public static readonly LocalizedString Support = new("Menu.Support");
    public static readonly LocalizedString TelegramChat = new("Menu.TelegramChat");
}

/// <summary>
/// For code in this namespace, the simple name Settings means this class before any type of that
/// name in TelbeZo.Core.
/// </summary>
public static class Settings
{
    public static readonly LocalizedString WindowTitle = new("Settings.WindowTitle");
    public static readonly LocalizedString Autostart = new("Settings.Autostart");
    public static readonly LocalizedString Interval = new("Settings.Interval");
    public static readonly LocalizedString Minutes = new("Settings.Minutes");
    public static readonly LocalizedString Language = new("Settings.Language");
    /// <summary>
    /// LogLevelNone, LogLevelBasic and LogLevelAll label the three LogLevel values. Inside this
    /// class the name LogLevel means this field, not the enum.
    /// </summary>
    public static readonly LocalizedString LogLevel = new("Settings.LogLevel");
    public static readonly LocalizedString LogLevelNone = new("Settings.LogLevelNone");
    public static readonly LocalizedString LogLevelBasic = new("Settings.LogLevelBasic");
    public static readonly LocalizedString LogLevelAll = new("Settings.LogLevelAll");
    public static readonly LocalizedString MapMovToMp4 = new("Settings.MapMovToMp4");
    /// <summary>
    /// The three labels match the MovRemap values None, OnlyExisting and All.
    /// </summary>
    public static readonly LocalizedString MovRemapNone = new("Settings.MovRemapNone");
    public static readonly LocalizedString MovRemapExisting = new("Settings.MovRemapExisting");
    public static readonly LocalizedString MovRemapAll = new("Settings.MovRemapAll");
    public static readonly LocalizedString UseTray = new("Settings.UseTray");
    public static readonly LocalizedString ShowNewDirectoryWarning = new("Settings.ShowNewDirectoryWarning");
    public static readonly LocalizedString DownloadDuplicates = new("Settings.DownloadDuplicates");
    public static readonly LocalizedString Button = new("Settings.Button");
}
