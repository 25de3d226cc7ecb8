/*
 * Builds the settings in layers, where later layers win: built-in defaults, then "appsettings.sec"
 * from the local store or, failing that, a migrated appsettings.json from the store folder, then
 * an optional appsettings.json beside the executable when an environment flag allows it, and
 * finally environment variables.
 */
using System;
using Microsoft.Extensions.Configuration;
using GalteTia.Desktop.App.Config;

namespace GalteTia.Desktop.App.Infrastructure;

public static class SettingsLoader
{
    private const string LocalDataFileName = "appsettings.sec";

    public static AppSettings Load()
    {
        var settings = new AppSettings();
        var store = new ProtectedLocalStore("GalteTia");

        // Migration of the legacy file is attempted only when reading the stored copy fails or
        // yields null.
        if (store.TryReadJson<AppSettings>(LocalDataFileName, out var protectedSettings) && protectedSettings is not null)
        {
            ApplyOverrides(settings, protectedSettings);
        }
        else
        {
            var legacyPath = System.IO.Path.Combine(store.Folder, "appsettings.json");
            if (store.MigratePlainJson<AppSettings>(legacyPath, LocalDataFileName, out var migrated) && migrated is not null)
            {
                ApplyOverrides(settings, migrated);
            }
        }

        // Plaintext release defaults are disabled by default to prevent accidental secret leakage.
        if (AllowPlaintextConfig())
        {
            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .Build();
            // Bind sets only properties whose keys appear in the file, so absent keys keep the
            // values from earlier layers.
            config.Bind(settings);
        }

        // This runs last so that environment variables override every other source.
        ApplyEnvironmentOverrides(settings);
        return settings;
    }

    private static void ApplyOverrides(AppSettings target, AppSettings source)
    {
        // Null or whitespace fields are skipped, so a partial source cannot blank out a default;
        // kept values are trimmed, so " GalteTia " becomes "GalteTia".
        if (!string.IsNullOrWhiteSpace(source.ApiBaseUrl))
        {
            target.ApiBaseUrl = source.ApiBaseUrl.Trim();
        }

        if (!string.IsNullOrWhiteSpace(source.AppName))
        {
            target.AppName = source.AppName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(source.VpnBinsPath))
        {
            target.VpnBinsPath = source.VpnBinsPath.Trim();
        }
    }

    /// <summary>
    /// This follows the same rules as ApplyOverrides: unset or blank variables leave the current
    /// value, and others are trimmed.
    /// </summary>
    private static void ApplyEnvironmentOverrides(AppSettings target)
    {
        var apiBase = Environment.GetEnvironmentVariable("GALTETIA_API_BASE_URL");
        if (!string.IsNullOrWhiteSpace(apiBase))
        {
            target.ApiBaseUrl = apiBase.Trim();
        }

        var appName = Environment.GetEnvironmentVariable("GALTETIA_APP_NAME");
        if (!string.IsNullOrWhiteSpace(appName))
        {
            target.AppName = appName.Trim();
        }

        var vpnBins = Environment.GetEnvironmentVariable("GALTETIA_VPN_BINS_PATH");
        if (!string.IsNullOrWhiteSpace(vpnBins))
        {
            target.VpnBinsPath = vpnBins.Trim();
        }
    }

    private static bool AllowPlaintextConfig()
    {
        var value = Environment.GetEnvironmentVariable("GALTETIA_ALLOW_PLAINTEXT_CONFIG");
        if (!string.IsNullOrWhiteSpace(value))
        {
            value = value.Trim();
            // After trimming, only "1" or "true" in any letter case enables it; "yes", "0" or an
            // unset variable leaves plaintext loading off.
            if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
