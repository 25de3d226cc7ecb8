using System.Text.Json;

namespace GalteTia.Desktop.App.Services;

public sealed record LanguageOption(string Code, string DisplayLabel);

/// <summary>
/// Translates the English texts the app passes in. Each language other than English is a JSON
/// table (English text to translated text) shipped in the Localization folder beside the app; a
/// text missing from the table is returned as it is.
/// </summary>
public sealed class LocalizationService
{
    private Dictionary<string, string> _table = new(StringComparer.Ordinal);

    public static LocalizationService Instance { get; } = new();

    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } = new[]
    {
        new LanguageOption("EN", "🇺🇸 English"),
        new LanguageOption("ES", "🇪🇸 Español")
    };

    public string CurrentLanguageCode { get; private set; } = "EN";

    /// <summary>
    /// An unsupported code or a missing table falls back to English.
    /// </summary>
    public void SetLanguage(string code)
    {
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", normalized.ToLowerInvariant() + ".json");
        if (normalized == "EN" || SupportedLanguages.All(language => language.Code != normalized) || !File.Exists(path))
        {
            _table = new Dictionary<string, string>(StringComparer.Ordinal);
            CurrentLanguageCode = "EN";
            return;
        }

        _table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        CurrentLanguageCode = normalized;
    }

    public string Translate(string text)
    {
        return text is not null && _table.TryGetValue(text, out var translated) ? translated : text ?? string.Empty;
    }
}
