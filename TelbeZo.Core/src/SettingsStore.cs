/*
 * Keeps application settings in a text file of Key = Value lines inside a TelbeZo folder under the
 * user's application data directory. The file is read on first access to Settings, with keys
 * matched to public property names, and each OnUpdate afterwards rewrites the whole file from the
 * current values.
 */
using Newtonsoft.Json;
using System.Collections.Immutable;
using System.Reflection;
using TelbeZo.Core.Configuration;

namespace TelbeZo.Core;

public static class SettingsStore
{
    public static readonly string ConfigDirectory = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "TelbeZo");

    private static readonly string ConfigPath = Path.Combine(ConfigDirectory, "config.cfg");

    private static readonly Lazy<Settings> LazySettings = new(LoadSettings);

    public static Settings Settings => LazySettings.Value;

    static SettingsStore() => Directory.CreateDirectory(ConfigDirectory);

    private static Settings LoadSettings()
    {
        var settings = new Settings();

        if (File.Exists(ConfigPath))
        {
            var properties = typeof(Settings).GetProperties().ToImmutableDictionary(x => x.Name, x => x);

            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                // Splitting at the first '=' lets a value itself contain '='.
                var separator = line.IndexOf('=');
                if (separator == -1) continue;

                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();

                // Empty keys or values and unknown names are skipped, so a null property saved as
                // 'Key = ' loads back as its default.
                if (key.Length == 0 || value.Length == 0 || !properties.TryGetValue(key, out var property))
                {
                    continue;
                }

                object? parsedValue;
                var propertyType = property.PropertyType;

                if (propertyType.IsEnum)
                {
                    // Enum.Parse and bool.Parse throw on unreadable text, while a bad int line is
                    // just skipped.
                    parsedValue = Enum.Parse(propertyType, value);
                }
                else if (propertyType == typeof(bool))
                {
                    parsedValue = bool.Parse(value);
                }
                else if (propertyType == typeof(string))
                {
                    parsedValue = value;
                }
                else if (propertyType == typeof(int))
                {
                    if (!int.TryParse(value, out var parsed)) continue;
                    parsedValue = parsed;
                }
                else
                {
                    parsedValue = value;
                }

                if (parsedValue != null)
                {
                    property.SetValue(settings, parsedValue);
                }
            }
        }

        // Attached only after the file values are applied, so loading cannot trigger Save through
        // this subscription.
        settings.OnUpdate += Save;
        settings.BLanguage.Changed += (_, locale) => LocalizedString.SetLocale(locale ?? LocalizedString.Locale);

        return settings;
    }

    /// <summary>
    /// Writes every public property, one per line, replacing the file.
    /// </summary>
    private static void Save() => File.WriteAllLines(ConfigPath, typeof(Settings).GetProperties()
        .Select(x => x.Name + " = " + x.GetValue(Settings)?.ToString()));
}
