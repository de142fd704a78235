using System.Globalization;

namespace Sellanix.Logic;

/// <summary>
/// A language the launcher offers. Code is the name the game reads; the
/// player sees the English and native names.
/// </summary>
public sealed record GameLanguage(string Code, string EnglishName, string NativeName);

/// <summary>
/// The language catalog and the choice of a default. The first entry, en-US,
/// is the fallback when nothing else matches.
/// </summary>
public static class Languages
{
    public static readonly IReadOnlyList<GameLanguage> All = new[]
    {
        new GameLanguage("en-US", "English (US)", "English (US)"),
        new GameLanguage("en-GB", "English (UK)", "English (UK)"),
        new GameLanguage("fr", "French (France)", "Français"),
        new GameLanguage("fr-CA", "French (Canada)", "Français (Canada)"),
        new GameLanguage("de", "German", "Deutsch"),
        new GameLanguage("it", "Italian", "Italiano"),
        new GameLanguage("es", "Spanish (Spain)", "Español (España)"),
        new GameLanguage("es-419", "Spanish (Latin America)", "Español (Latinoamérica)"),
        new GameLanguage("pt-BR", "Portuguese (Brazil)", "Português (Brasil)"),
        new GameLanguage("nl", "Dutch", "Nederlands"),
        new GameLanguage("pl", "Polish", "Polski"),
        new GameLanguage("ru", "Russian", "Русский"),
        new GameLanguage("ja", "Japanese", "日本語"),
        new GameLanguage("ko", "Korean", "한국어"),
        new GameLanguage("zh-Hans", "Chinese (Simplified)", "简体中文"),
        new GameLanguage("zh-Hant", "Chinese (Traditional)", "繁體中文"),
    };

    public static GameLanguage Find(string code) =>
        All.FirstOrDefault(l => l.Code == code);

    public static GameLanguage Default(string? name = null)
    {
        // An empty name from an invariant UI culture falls through to LANG.
        name ??= CultureInfo.CurrentUICulture.Name;
        if (string.IsNullOrEmpty(name))
        {
            // LANG is in POSIX form, such as `en_US.UTF-8`: take the part
            // before the dot, with a hyphen in place of the underscore.
            var lang = Environment.GetEnvironmentVariable("LANG");
            if (lang is { Length: > 0 })
                name = lang.Split('.')[0].Replace('_', '-');
        }
        name ??= "";

        var exact = All.FirstOrDefault(l => l.Code.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        // Any Chinese tag naming Taiwan, Hong Kong or Hant gets Traditional; every other zh tag
        // gets Simplified.
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return Find(name.Contains("TW") || name.Contains("HK") || name.Contains("Hant")
                ? "zh-Hant" : "zh-Hans");
        // Every Spanish region but Spain, such as "es-MX", gets the Latin American entry; "es-ES"
        // falls through to "es".
        if (name.StartsWith("es-", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("es-ES", StringComparison.OrdinalIgnoreCase))
            return Find("es-419");
        // Every Portuguese tag, including "pt-PT", maps to the one Portuguese entry, pt-BR.
        if (name.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return Find("pt-BR");
        string two = name.Split('-')[0].ToLowerInvariant();
        // For example "de-AT" becomes "de"; a language not in the catalog falls back to en-US.
        return All.FirstOrDefault(l => l.Code == two) ?? All[0];
    }
}
