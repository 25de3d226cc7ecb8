/*
 * Tests the process-wide LocalizationService and the CountryFlagConverter helpers. The first test
 * switches the shared language and always sets it back to EN. The second test scans every .cs file
 * under src for literals passed to Translate, then checks that es.json has each one and that each
 * translation keeps the same {name} placeholders. The theories pin down how country codes are
 * normalised and how decorations are stripped from country names.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.Tests;

/// <summary>
/// The class sits in the "environment" collection, so it does not run alongside other classes in
/// that collection while it changes the shared language.
/// </summary>
[Collection("environment")]
public sealed class LocalizationAndFlagTests
{
    [Fact]
    public void SetLanguage_ChangesWhatTranslateReturns_UnsupportedFallsBackToEnglish()
    {
        // Instance is shared by everything in the process, so the language set here stays in
        // effect until the finally block resets it.
        var localization = LocalizationService.Instance;
        try
        {
            localization.SetLanguage("es");
            var spanish = localization.Translate("Passwords do not match.");
            var untranslated = localization.Translate("Not in any table");
            // "XX" is not a supported code, so the language falls back to English and
            // CurrentLanguageCode reads "EN".
            localization.SetLanguage("XX");

            Assert.Equal("Las contraseñas no coinciden.", spanish);
            Assert.Equal("Not in any table", untranslated);
            Assert.Equal("EN", localization.CurrentLanguageCode);
            Assert.Equal("Passwords do not match.", localization.Translate("Passwords do not match."));
            Assert.All(LocalizationService.SupportedLanguages, language => Assert.Equal(language.Code.ToUpperInvariant(), language.Code));
            Assert.Equal("🇺🇸 English", LocalizationService.SupportedLanguages.Single(language => language.Code == "EN").DisplayLabel);
        }
        finally
        {
            localization.SetLanguage("EN");
        }
    }

    /// <summary>
    /// Every literal the source passes to Translate needs a Spanish entry, placeholders kept.
    /// </summary>
    [Fact]
    public void SpanishTable_CoversEveryTranslatedLiteral_KeepingPlaceholders()
    {
        // The path climbs five levels from the test output folder. For example, from
        // tests/GalteTia.Desktop.Tests/bin/Debug/<framework>/ it goes up through <framework>,
        // Debug, bin, GalteTia.Desktop.Tests and tests to the repository root, then into src. A
        // different output layout breaks this.
        var source = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
        var table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization", "es.json")))!;
        // The pattern also catches both branches of a ternary: Translate(on ? "On" : "Off") yields
        // "On" and "Off", while Translate("Hi") yields "Hi" plus an empty second group, which the
        // Where step drops. Captured text is source text, so escapes such as \" stay as written.
        var literals = Directory.EnumerateFiles(source, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Translate\(\s*(?:[^()""]*\?\s*)?""((?:[^""\\]|\\.)*)""(?:\s*:\s*""((?:[^""\\]|\\.)*)"")?"))
            .SelectMany(match => new[] { match.Groups[1].Value, match.Groups[2].Value })
            .Where(text => text.Length > 0)
            .Distinct()
            .ToList();

        // This guards against the pattern silently matching almost nothing, which would let the
        // coverage check pass with no real work done.
        Assert.True(literals.Count > 50);
        Assert.All(literals, text => Assert.True(table.ContainsKey(text), "missing: " + text));
        // Placeholders are sorted before they are compared, so word order may differ between
        // languages. For example, "{count} of {total}" may become a text with {total} before
        // {count}, but dropping or renaming either one fails.
        Assert.All(table, entry => Assert.Equal(
            Regex.Matches(entry.Key, @"\{\w+\}").Select(m => m.Value).OrderBy(v => v),
            Regex.Matches(entry.Value, @"\{\w+\}").Select(m => m.Value).OrderBy(v => v)));
    }

    /// <summary>
    /// The cases cover trimming and upper-casing, the "uk" to "GB" mapping, and an empty result for
    /// anything that is not two letters, including null.
    /// </summary>
    [Theory]
    [InlineData(" us ", "US")]
    [InlineData("uk", "GB")]
    [InlineData("USA", "")]
    [InlineData("1A", "")]
    [InlineData(null, "")]
    public void NormalizeCountryCode_GivesTwoUpperCaseLettersOrNothing(string? code, string expected)
    {
        Assert.Equal(expected, CountryFlagConverter.NormalizeCountryCode(code));
    }

    /// <summary>
    /// The code can be in any case ("de" still strips "DE"). A plain name with no decoration stays
    /// as it is, and a lone flag leaves nothing.
    /// </summary>
    [Theory]
    [InlineData("🇩🇪 Germany (DE)", "DE", "Germany")]
    [InlineData("DE - Germany", "de", "Germany")]
    [InlineData("Japan | JP", "JP", "Japan")]
    [InlineData("Denmark", "DK", "Denmark")]
    [InlineData("🌐", "", "")]
    public void CleanCountryName_DropsFlagsAndTheCodeDecorations(string name, string code, string expected)
    {
        Assert.Equal(expected, CountryFlagConverter.CleanCountryName(name, code));
    }
}
