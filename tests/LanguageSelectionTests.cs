/*
 * Checks how LanguageSelection.Choose picks a pack from an explicit choice, a region and a display
 * language, given a predicate telling which packs exist, and that UiLanguage offers the shipped
 * German pack and translates with it.
 */
using WinMX.Desktop;

namespace WinMX.Tests;

public class LanguageSelectionTests
{
    /// <summary>
    /// Case-insensitive, so the predicate also accepts codes such as "zh-hant".
    /// </summary>
    static readonly HashSet<string> Packs = new(StringComparer.OrdinalIgnoreCase) { "en", "de", "pt", "zh-Hant", "zh-Hans" };

    [Fact]
    public void ChoosesTheLanguagePack()
    {
        // An explicit choice wins, and one without a pack falls back to English; then the region outranks the display language.
        Assert.Equal("de", LanguageSelection.Choose("de", "FR", "fr", Packs.Contains));
        Assert.Equal("en", LanguageSelection.Choose("xx", "DE", "de", Packs.Contains));
        // With "auto", region AT gives de even though the display language pt has a pack.
        Assert.Equal("de", LanguageSelection.Choose("auto", "AT", "pt", Packs.Contains));
        // With nothing else given, "pt-BR-x" is cut back to "pt".
        Assert.Equal("pt", LanguageSelection.Choose(null, null, "pt-BR-x", Packs.Contains));
        // Chinese codes map to scripts.
        Assert.Equal("zh-Hant", LanguageSelection.Choose("zh-HK", null, null, Packs.Contains));
        Assert.Equal("zh-Hans", LanguageSelection.Choose("zh-SG", null, null, Packs.Contains));
    }

    [Fact]
    public void ShippedPackIsOfferedAndTranslates()
    {
        Assert.Contains(UiLanguage.Choices(), choice => choice is { Code: "de", Name: "Deutsch" });
        // Initialize changes global state, so English is restored in the finally for the tests
        // that follow.
        UiLanguage.Initialize("de");
        try { Assert.Equal("Einstellungen", UiLanguage.T("Settings")); }
        finally { UiLanguage.Initialize("en"); }
        Assert.Equal("Settings", UiLanguage.T("Settings"));
    }
}
