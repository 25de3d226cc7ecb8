using System.Text;
using System.Text.RegularExpressions;

namespace GalteTia.Desktop.App.Services;

public static class CountryFlagConverter
{
    /// <summary>
    /// Gives the upper-case two-letter code, e.g. " us " becomes "US"; anything that is not two
    /// letters gives an empty string. "UK" is the common name for the ISO code "GB".
    /// </summary>
    public static string NormalizeCountryCode(string? code)
    {
        var value = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (value.Length != 2 || !value.All(c => c is >= 'A' and <= 'Z'))
        {
            return string.Empty;
        }

        return value == "UK" ? "GB" : value;
    }

    /// <summary>
    /// Strips flag emoji and the country code in its usual decorations from a server's country
    /// label, e.g. "🇩🇪 Germany (DE)" or "DE - Germany" with code "DE" both become "Germany".
    /// </summary>
    public static string CleanCountryName(string? name, string? code)
    {
        var value = new StringBuilder();
        foreach (var rune in (name ?? string.Empty).EnumerateRunes())
        {
            // Regional indicator symbols make up flag emoji; other symbols such as the globe are
            // dropped as well.
            if (rune.Value is >= 0x1F1E6 and <= 0x1F1FF || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.OtherSymbol)
            {
                continue;
            }

            value.Append(rune.ToString());
        }

        var text = value.ToString();
        var normalizedCode = NormalizeCountryCode(code);
        if (normalizedCode.Length > 0)
        {
            var pattern = $@"[\(\[]\s*{normalizedCode}\s*[\)\]]|^\s*{normalizedCode}\s*[-|:]|[-|:]\s*{normalizedCode}\s*$";
            text = Regex.Replace(text, pattern, " ", RegexOptions.IgnoreCase);
        }

        text = Regex.Replace(text, @"\s+", " ").Trim().Trim('-', '|', ':', ',').Trim();
        return text;
    }
}
