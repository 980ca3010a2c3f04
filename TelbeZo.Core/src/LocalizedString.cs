/*
 * A text looked up by key in the language files embedded under res/lang, one JSON object of
 * key/text pairs a locale. The static locale is the current UI culture when that file is loaded,
 * else en-US; a key missing in a locale falls back to en-US, then to the key itself. SetLocale
 * raises ChangeLangWeakEvent so that shown texts can be set again.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace TelbeZo.Core;

public readonly struct LocalizedString
{
    private const string DefaultLocale = "en-US";
    private const string ResourcePrefix = "TelbeZo.Core.res.lang.";

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = LoadTexts();
    private static readonly WeakEventManager _ChangeLangWeakEvent = new();

    public static IReadOnlyWeakEventManager ChangeLangWeakEvent => _ChangeLangWeakEvent;

    public static string Locale { get; private set; } =
        Texts.ContainsKey(CultureInfo.CurrentUICulture.Name) ? CultureInfo.CurrentUICulture.Name : DefaultLocale;

    public readonly string? Key;

    public LocalizedString(string key) => Key = key;

    public static void SetLocale(string locale)
    {
        Locale = locale;
        _ChangeLangWeakEvent.Invoke();
    }

    public static IEnumerable<string> GetLoadedLocales() => Texts.Keys;

    public override string ToString() => ToString(Locale);

    public string ToString(string locale)
    {
        if (Key is null) return string.Empty;
        if (Texts.TryGetValue(locale, out var texts) && texts.TryGetValue(Key, out var text)) return text;
        if (Texts.TryGetValue(DefaultLocale, out texts) && texts.TryGetValue(Key, out text)) return text;
        return Key;
    }

    public string With(params object[] parameters) => string.Format(ToString(), parameters);

    public static implicit operator string(LocalizedString text) => text.ToString();

    private static Dictionary<string, Dictionary<string, string>> LoadTexts()
    {
        var assembly = typeof(LocalizedString).Assembly;
        var texts = new Dictionary<string, Dictionary<string, string>>();

        foreach (var name in assembly.GetManifestResourceNames().Where(x => x.StartsWith(ResourcePrefix) && x.EndsWith(".json")))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            texts[name[ResourcePrefix.Length..^".json".Length]] = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())!;
        }

        return texts;
    }
}
