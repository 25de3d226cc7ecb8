/*
 * Checks how SettingsLoader.Load combines built-in defaults, environment variables and an optional
 * appsettings.json beside the test assembly, plus one TrafficMonitor check. The constructor and
 * Dispose both clear the four variables and delete that file, so every test starts and ends with
 * no overrides.
 */
using GalteTia.Desktop.App.Config;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.Tests;

/// <summary>
/// Environment variables are process-wide, so these tests run alone in their own collection.
/// </summary>
[Collection("environment")]
public sealed class SettingsLoaderTests : IDisposable
{
    /// <summary>
    /// The loader reads its plaintext file from this location, as the second test shows through its
    /// effect on ApiBaseUrl.
    /// </summary>
    private static readonly string PlainFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private static readonly string[] Variables =
    {
        "GALTETIA_API_BASE_URL", "GALTETIA_APP_NAME", "GALTETIA_VPN_BINS_PATH", "GALTETIA_ALLOW_PLAINTEXT_CONFIG"
    };

    /// <summary>
    /// Calling Dispose here also clears leftovers from an aborted earlier run before the test sets
    /// its own values.
    /// </summary>
    public SettingsLoaderTests() => Dispose();

    public void Dispose()
    {
        foreach (var name in Variables)
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        // File.Delete does not throw when the file is absent, so cleanup also works when no file
        // was written.
        File.Delete(PlainFile);
    }

    [Fact]
    public void Load_EnvironmentBeatsDefaults_AndBlankVariablesAreIgnored()
    {
        var defaults = new AppSettings();
        // The padded value shows the loader trims input, and the whitespace-only APP_NAME falls
        // back to the default.
        Environment.SetEnvironmentVariable("GALTETIA_API_BASE_URL", "  http://127.0.0.1:5080  ");
        Environment.SetEnvironmentVariable("GALTETIA_APP_NAME", "   ");

        var settings = SettingsLoader.Load();

        Assert.Equal("http://127.0.0.1:5080", settings.ApiBaseUrl);
        Assert.Equal(defaults.AppName, settings.AppName);
        Assert.Equal(defaults.VpnBinsPath, settings.VpnBinsPath);
    }

    /// <summary>
    /// Only "1" and a padded upper-case "TRUE" let the file apply, while null and "yes" keep the
    /// default ApiBaseUrl; AppName comes from the environment in every case, so the environment
    /// outranks the file.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("yes", false)]
    [InlineData("1", true)]
    [InlineData(" TRUE ", true)]
    public void Load_PlaintextFileBesideTheApp_OnlyWhenAllowed(string? flag, bool applied)
    {
        File.WriteAllText(PlainFile, """{ "ApiBaseUrl": "http://127.0.0.1:6000", "AppName": "FromFile" }""");
        Environment.SetEnvironmentVariable("GALTETIA_ALLOW_PLAINTEXT_CONFIG", flag);
        Environment.SetEnvironmentVariable("GALTETIA_APP_NAME", "FromEnvironment");

        var settings = SettingsLoader.Load();

        Assert.Equal(applied ? "http://127.0.0.1:6000" : new AppSettings().ApiBaseUrl, settings.ApiBaseUrl);
        Assert.Equal("FromEnvironment", settings.AppName);
    }

    [Fact]
    public void TrafficMonitor_TotalsNeverGoNegative()
    {
        // Two consecutive samples cover both the first reading and a follow-up, and all four
        // counters must be zero or more even with no traffic.
        var monitor = new TrafficMonitor("vless_reality");

        var first = monitor.Sample();
        var second = monitor.Sample();

        Assert.All(new[] { first.BytesIn, first.BytesOut, second.BytesIn, second.BytesOut }, total => Assert.True(total >= 0));
    }
}
