/*
 * Runs VpnEngineService end to end. Connecting writes an xray config.json under
 * LocalApplicationData in a folder named after AppName, starts the core found in VpnBinsPath, and
 * opens a local HTTP inbound. The test then sends a real backend request through that inbound. A
 * unique AppName per test keeps config folders apart and lets the finally block delete its own
 * folder. The second test checks that a missing core and a kill switch without a tunnel both fail
 * with InvalidOperationException.
 */
using System.Net;
using System.Text.Json;
using GalteTia.Desktop.App.Config;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.Tests;

/// <summary>
/// Runs the engine with the core stand-in from stubs/ as VpnBinsPath's xray; the Windows proxy
/// and firewall parts are left to reading.
/// </summary>
[Collection(BackendCollection.Name)]
public sealed class VpnEngineTests(BackendFixture backend)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Connect_StartsTheCoreWithAVlessRealityConfig_ThatRelaysTraffic_UntilDisconnect()
    {
        // The output folder is where the core binary is expected, and the Guid suffix isolates
        // this run's config folder.
        var settings = new AppSettings { AppName = "GalteTiaTest" + Guid.NewGuid().ToString("N"), VpnBinsPath = AppContext.BaseDirectory };
        var engine = new VpnEngineService(settings);
        var server = new ServerModel { Id = 1, Host = "127.0.0.1", Protocols = { "vless_reality" } };
        var config = new VpnServerConfig
        {
            EndpointHost = "127.0.0.1", Port = 8443, UserId = "0b5f3c2e-1111-4b6f-9a0e-2a7c1d9e8f00", Flow = "xtls-rprx-vision",
            PublicKey = "pbk", ShortId = "sid", ServerName = "www.example.com", Fingerprint = "chrome"
        };

        // The folder is built before connecting so the finally block can remove it. It mirrors the
        // location the engine writes to.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), settings.AppName);
        // The 20-second token bounds core startup, so a hung start fails the test instead of
        // blocking. Later calls need no limit.
        await engine.ConnectAsync(server, "vless_reality", config, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        try
        {
            var path = Path.Combine(folder, "xray", "config.json");
            using var written = JsonDocument.Parse(File.ReadAllText(path));
            // Only the first inbound and outbound are checked: the local HTTP listener and the
            // vless/reality link built from config.
            var inbound = written.RootElement.GetProperty("inbounds")[0];
            var outbound = written.RootElement.GetProperty("outbounds")[0];
            var vnext = outbound.GetProperty("settings").GetProperty("vnext")[0];
            Assert.Equal(("127.0.0.1", "http"), (inbound.GetProperty("listen").GetString(), inbound.GetProperty("protocol").GetString()));
            Assert.Equal(("vless", "reality"), (outbound.GetProperty("protocol").GetString(), outbound.GetProperty("streamSettings").GetProperty("security").GetString()));
            Assert.Equal(("127.0.0.1", 8443), (vnext.GetProperty("address").GetString(), vnext.GetProperty("port").GetInt32()));
            Assert.Equal(config.UserId, vnext.GetProperty("users")[0].GetProperty("id").GetString());
            Assert.Equal("pbk", outbound.GetProperty("streamSettings").GetProperty("realitySettings").GetProperty("publicKey").GetString());
            Assert.True(await engine.IsTunnelHealthyAsync(None));

            // The test never sets the inbound port, so it reads the port back from the written
            // config.
            var proxy = new WebProxy($"http://127.0.0.1:{inbound.GetProperty("port").GetInt32()}");
            using var http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true });
            // A real backend response coming back through the proxy proves the core relays
            // traffic. The field name is simply one known to appear in that response.
            var body = await http.GetStringAsync(backend.BaseUrl + "/desktop/runtime-settings");
            Assert.Contains("passwordResetEnabled", body);
            // netsh is missing here, so the kill switch fails, stays off and needs no undoing.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.EnableKillSwitchAsync("vless_reality", config, None));
            // Disabling after a failed enable must still complete without throwing.
            await engine.DisableKillSwitchAsync(None);
        }
        finally
        {
            // Disconnecting in finally stops the core even when an assertion fails. The folder is
            // deleted afterwards, once the engine has been told to stop.
            await engine.DisconnectAsync(None);
            Directory.Delete(folder, recursive: true);
        }

        // After disconnect the tunnel reports unhealthy and no system proxy remains set.
        Assert.False(await engine.IsTunnelHealthyAsync(None));
        Assert.False(engine.UsesSystemProxy);
    }

    [Fact]
    public async Task Connect_WithoutTheCoreInVpnBinsPath_FailsAndKillSwitchNeedsATunnel()
    {
        // The temp folder holds no core binary, so connecting cannot start anything.
        var engine = new VpnEngineService(new AppSettings { AppName = "GalteTiaTest" + Guid.NewGuid().ToString("N"), VpnBinsPath = Path.GetTempPath() });
        // A minimal config is enough because the missing binary is what makes the connect fail.
        var config = new VpnServerConfig { EndpointHost = "127.0.0.1", Port = 8443 };

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(
            () => engine.ConnectAsync(new ServerModel { Id = 1 }, "vless_reality", config, None));
        var killSwitch = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.EnableKillSwitchAsync("vless_reality", config, None));

        Assert.Contains("not found", missing.Message);
        // The kill switch is refused because no tunnel is up.
        Assert.Contains("running tunnel", killSwitch.Message);
        Assert.False(await engine.IsTunnelHealthyAsync(None));
    }
}
