/*
 * The user's settings. SettingsStore saves and loads every public property by reflection, so the
 * Bindable fields that the UI binds stay fields, and each property reads its field. Every change
 * raises OnUpdate.
 */
namespace TelbeZo.Core.Configuration;

public class Settings
{
    public event Action OnUpdate = delegate { };

    public readonly Bindable<int> BCheckInterval = new(5);
    public readonly Bindable<string?> BLanguage = new(null);
    public readonly Bindable<LogLevel> BLogLevel = new(LogLevel.Basic);
    public readonly Bindable<MovRemap> BMapMovToMp4 = new(MovRemap.None);
    public readonly Bindable<bool> BUseTray = new(false);
    public readonly Bindable<bool> BShowNewDirectoryWarning = new(true);
    public readonly Bindable<bool> BDownloadDuplicates = new(false);
    private readonly Bindable<string?> BSessionId = new(null);
    private readonly Bindable<string?> BUserId = new(null);
    private readonly Bindable<string?> BUsername = new(null);
    private readonly Bindable<string> BApiUrl = new("https://api.vendorapp.example/");

    public Settings()
    {
        BCheckInterval.Changed += (_, _) => OnUpdate();
        BLanguage.Changed += (_, _) => OnUpdate();
        BLogLevel.Changed += (_, _) => OnUpdate();
        BMapMovToMp4.Changed += (_, _) => OnUpdate();
        BUseTray.Changed += (_, _) => OnUpdate();
        BShowNewDirectoryWarning.Changed += (_, _) => OnUpdate();
        BDownloadDuplicates.Changed += (_, _) => OnUpdate();
        BSessionId.Changed += (_, _) => OnUpdate();
        BUserId.Changed += (_, _) => OnUpdate();
        BUsername.Changed += (_, _) => OnUpdate();
        BApiUrl.Changed += (_, _) => OnUpdate();
    }

    /// <summary>
    /// Minutes between two sync passes.
    /// </summary>
    public int CheckInterval { get => BCheckInterval.Value; set => BCheckInterval.Value = value; }

    /// <summary>
    /// Null until the user has chosen a language.
    /// </summary>
    public string? Language { get => BLanguage.Value; set => BLanguage.Value = value; }

    public LogLevel LogLevel { get => BLogLevel.Value; set => BLogLevel.Value = value; }

    public MovRemap MapMovToMp4 { get => BMapMovToMp4.Value; set => BMapMovToMp4.Value = value; }

    public bool UseTray { get => BUseTray.Value; set => BUseTray.Value = value; }

    public bool ShowNewDirectoryWarning { get => BShowNewDirectoryWarning.Value; set => BShowNewDirectoryWarning.Value = value; }

    public bool DownloadDuplicates { get => BDownloadDuplicates.Value; set => BDownloadDuplicates.Value = value; }

    public string? SessionId { get => BSessionId.Value; set => BSessionId.Value = value; }

    public string? UserId { get => BUserId.Value; set => BUserId.Value = value; }

    public string? Username { get => BUsername.Value; set => BUsername.Value = value; }

    /// <summary>
    /// Base address of the server that Api talks to.
    /// </summary>
    public string ApiUrl { get => BApiUrl.Value; set => BApiUrl.Value = value; }
}
