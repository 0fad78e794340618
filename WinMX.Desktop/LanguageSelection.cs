/*
 * Picks a UI language code that the caller's `available` predicate accepts. An explicit selection
 * other than "auto" is resolved on its own; otherwise the region's default language is tried
 * first, then the display language. `Resolve` tries the exact code, then a Chinese script variant,
 * then shorter codes made by cutting trailing subtags. If nothing matches, the result is "en".
 */
namespace WinMX.Desktop;

internal static class LanguageSelection
{
    private static readonly IReadOnlyDictionary<string, string> RegionDefaults = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["GB"] = "en", ["IE"] = "en", ["US"] = "en", ["AU"] = "en", ["NZ"] = "en",
        ["NL"] = "nl", ["FR"] = "fr", ["MC"] = "fr", ["DE"] = "de", ["AT"] = "de",
        ["ES"] = "es", ["MX"] = "es", ["AR"] = "es", ["CL"] = "es", ["CO"] = "es", ["PE"] = "es",
        ["IT"] = "it", ["PT"] = "pt", ["BR"] = "pt-BR", ["PL"] = "pl", ["CZ"] = "cs",
        ["SK"] = "sk", ["RO"] = "ro", ["HU"] = "hu", ["SE"] = "sv", ["DK"] = "da",
        ["NO"] = "nb", ["FI"] = "fi", ["GR"] = "el", ["TR"] = "tr", ["UA"] = "uk", ["RU"] = "ru",
        ["CN"] = "zh-Hans", ["TW"] = "zh-Hant", ["HK"] = "zh-Hant", ["MO"] = "zh-Hant", ["JP"] = "ja", ["KR"] = "ko",
        ["EG"] = "ar", ["SA"] = "ar", ["ID"] = "id", ["VN"] = "vi", ["TH"] = "th", ["BG"] = "bg", ["HR"] = "hr",
        ["SI"] = "sl", ["RS"] = "sr-Cyrl", ["EE"] = "et", ["LV"] = "lv", ["LT"] = "lt", ["IS"] = "is",
        ["AL"] = "sq", ["MK"] = "mk", ["AD"] = "ca", ["IL"] = "he", ["IR"] = "fa", ["BD"] = "bn"
    };

    internal static string Choose(string? selection, string? region, string? displayLanguage,
        Predicate<string> available)
    {
        // An explicit selection skips the region and display language entirely, so a selection
        // that resolves to nothing yields "en" rather than the region default.
        if (!string.IsNullOrWhiteSpace(selection) &&
            !selection.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return Resolve(selection, available) ?? "en";

        // A null region becomes an empty key, which finds no default; `Resolve` then returns null
        // and the display language is tried.
        return Resolve(RegionDefaults.GetValueOrDefault(region ?? string.Empty), available) ??
               Resolve(displayLanguage, available) ??
               "en";
    }

    private static string? Resolve(string? code, Predicate<string> available)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        if (available(code)) return code;
        // Only "zh" alone or "zh-…" counts as Chinese, not longer codes that merely begin with
        // "zh".
        if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) &&
            (code.Length == 2 || code[2] == '-'))
        {
            // For example, "zh-TW" or "zh-Hant-HK" map to "zh-Hant", while "zh" or "zh-CN" map to
            // "zh-Hans".
            var variant = code.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                          code.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                          code.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                          code.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)
                ? "zh-Hant"
                : "zh-Hans";
            if (available(variant)) return variant;
        }

        // Each pass cuts the last subtag, so "sr-Cyrl-RS" tries "sr-Cyrl" and then "sr".
        while (code.LastIndexOf('-') is var index and >= 0)
        {
            code = code[..index];
            if (available(code)) return code;
        }

        return null;
    }
}
