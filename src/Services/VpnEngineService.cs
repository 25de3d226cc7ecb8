/*
 * Starts a local proxy core for one server, waits until its loopback inbound accepts connections,
 * and then, on Windows, points the per-user system proxy at that inbound. The proxy settings found
 * beforehand are saved so they can be put back on disconnect. ConnectAsync always calls
 * DisconnectAsync first, so _core and _previousProxy hold at most one process and one saved
 * snapshot. IsTunnelHealthyAsync probes the same inbound port and cleans up a core it finds has
 * exited. The kill switch is a separate pair of calls that add named netsh firewall rules and
 * switch the default outbound policy; EnableKillSwitchAsync needs a core started by ConnectAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using GalteTia.Desktop.App.Config;
using GalteTia.Desktop.App.Models;
using Microsoft.Win32;

namespace GalteTia.Desktop.App.Services;

/// <summary>
/// Runs the Xray core ("xray run -c config") from VpnBinsPath with a VLESS Reality outbound and a
/// local HTTP inbound on 127.0.0.1, points the Windows system proxy at that inbound, and keeps
/// the kill switch as Windows Firewall rules.
/// </summary>
public sealed class VpnEngineService
{
    /// <summary>
    /// Each rule name is this prefix plus Core, App or Endpoint. DisableKillSwitchAsync deletes the
    /// rules by these exact names, so the add and delete calls must use the same suffixes.
    /// </summary>
    private const string KillSwitchRulePrefix = "GalteTia Kill Switch";
    private readonly AppSettings _settings;
    /// <summary>
    /// The running core process, or null when disconnected; DisconnectAsync kills it, disposes it
    /// and sets it back to null.
    /// </summary>
    private Process? _core;
    /// <summary>
    /// Set by ConnectAsync and not cleared on disconnect; the kill switch uses this path to allow
    /// the core's traffic by program.
    /// </summary>
    private string _corePath = string.Empty;
    /// <summary>
    /// Loopback port chosen at connect. The written config's inbound and every readiness or health
    /// probe use this same number.
    /// </summary>
    private int _inboundPort;
    /// <summary>
    /// The proxy settings read just before the system proxy was replaced, or null if none were
    /// captured.
    /// </summary>
    private ProxySettings? _previousProxy;
    /// <summary>
    /// Records only whether this instance added the rules, not the actual firewall state.
    /// </summary>
    private bool _killSwitchEnabled;

    public VpnEngineService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// True while the system proxy points at the core's inbound, so HTTP traffic of this computer
    /// goes through the tunnel.
    /// </summary>
    public bool UsesSystemProxy { get; private set; }

    public async Task ConnectAsync(ServerModel server, string protocol, VpnServerConfig config, CancellationToken cancellationToken)
    {
        // Tearing down first restores any proxy saved by an earlier connect before a new snapshot
        // is read. Without this, the snapshot could record this app's own loopback inbound as the
        // user's proxy.
        await DisconnectAsync(cancellationToken);

        _corePath = ResolveCorePath();
        if (!File.Exists(_corePath))
        {
            throw new InvalidOperationException("The VPN core was not found at " + _corePath + ".");
        }

        // The port is chosen before the config is written because the config's inbound and the
        // readiness probe both need the same number.
        _inboundPort = FindFreePort();
        var configPath = WriteCoreConfig(server, config, _inboundPort);

        var startInfo = new ProcessStartInfo(_corePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(_corePath)!
        };
        // ArgumentList passes each item as a separate argument, so a config path containing spaces
        // reaches the core as one argument.
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(configPath);
        _core = Process.Start(startInfo) ?? throw new InvalidOperationException("The VPN core could not be started.");

        // The core needs a moment to open its inbound; it counts as started once the port answers.
        while (!await InboundAcceptsAsync(cancellationToken))
        {
            // Without this check, a core that exits at once, for example on a bad config, would
            // leave the loop polling the port until the token is cancelled.
            if (_core.HasExited)
            {
                throw new InvalidOperationException("The VPN core stopped right after starting.");
            }

            // The delay observes the token, so a cancelled connect ends the wait with an
            // OperationCanceledException.
            await Task.Delay(200, cancellationToken);
        }

        if (OperatingSystem.IsWindows())
        {
            // Read must come before Apply, otherwise there is nothing to restore the user's own
            // proxy from.
            _previousProxy = ProxySettings.Read();
            // The bypass list keeps requests to localhost and 127.* addresses off the proxy.
            // <local> is the WinINet entry for bypassing host names that contain no dot.
            new ProxySettings(true, $"127.0.0.1:{_inboundPort}", "localhost;127.*;<local>").Apply();
            UsesSystemProxy = true;
        }
    }

    /// <summary>
    /// Restores the proxy settings found at connect and stops the core; safe to call when nothing
    /// runs.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // The proxy is restored only when this instance set it. If no snapshot exists, the proxy
        // is switched off with an empty server and an empty override.
        if (UsesSystemProxy && OperatingSystem.IsWindows())
        {
            (_previousProxy ?? new ProxySettings(false, string.Empty, string.Empty)).Apply();
        }

        // The flag and snapshot are cleared before the core is stopped. A failed kill or a
        // cancelled wait therefore cannot leave a stale snapshot to be applied again later.
        UsesSystemProxy = false;
        _previousProxy = null;
        if (_core is { HasExited: false })
        {
            // entireProcessTree also ends any child processes the core has started.
            _core.Kill(entireProcessTree: true);
            await _core.WaitForExitAsync(cancellationToken);
        }

        // Dispose also runs for a core that has already exited on its own, so its handle is still
        // released.
        _core?.Dispose();
        _core = null;
    }

    /// <summary>
    /// A core found gone is cleaned up like a disconnect, so the saved proxy settings are back
    /// before anything, such as a reconnect, sends requests.
    /// </summary>
    public async Task<bool> IsTunnelHealthyAsync(CancellationToken cancellationToken)
    {
        if (_core is { HasExited: true })
        {
            await DisconnectAsync(cancellationToken);
        }

        // After the cleanup above, _core is null, so a dead core reports false without probing. A
        // live core must also accept a TCP connection on the inbound to count as healthy.
        return _core is { HasExited: false } && await InboundAcceptsAsync(cancellationToken);
    }

    /// <summary>
    /// Blocks all outbound traffic but the core's, the app's own and the server endpoint's, so nothing leaks
    /// past the tunnel while it is down.
    /// </summary>
    public async Task EnableKillSwitchAsync(string protocol, VpnServerConfig config, CancellationToken cancellationToken)
    {
        // The allow rule for the core uses _corePath, which only ConnectAsync sets; this check
        // ties the kill switch to a started core.
        if (_core is null || string.IsNullOrWhiteSpace(config.EndpointHost))
        {
            throw new InvalidOperationException("The kill switch needs a running tunnel.");
        }

        // An IP literal is used as it is. A host name is resolved, and every address it returns is
        // allowed; for example, two addresses become remoteip=a,b.
        var addresses = IPAddress.TryParse(config.EndpointHost, out var parsed)
            ? new[] { parsed }
            : await Dns.GetHostAddressesAsync(config.EndpointHost, cancellationToken);
        // The three allow rules are added before the default policy switches to block, so the
        // core, the app and the server endpoint stay reachable throughout.
        await NetshAsync($"advfirewall firewall add rule name=\"{KillSwitchRulePrefix} Core\" dir=out action=allow program=\"{_corePath}\" enable=yes", cancellationToken);
        await NetshAsync($"advfirewall firewall add rule name=\"{KillSwitchRulePrefix} App\" dir=out action=allow program=\"{Environment.ProcessPath}\" enable=yes", cancellationToken);
        await NetshAsync($"advfirewall firewall add rule name=\"{KillSwitchRulePrefix} Endpoint\" dir=out action=allow remoteip={string.Join(',', addresses.Select(a => a.ToString()))} enable=yes", cancellationToken);
        // The setting applies to all firewall profiles. From this point, a program without an
        // allow rule cannot send outbound traffic.
        await NetshAsync("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", cancellationToken);
        _killSwitchEnabled = true;
    }

    /// <summary>
    /// Does nothing when the kill switch is off, so it can follow every disconnect.
    /// </summary>
    public async Task DisableKillSwitchAsync(CancellationToken cancellationToken)
    {
        if (!_killSwitchEnabled)
        {
            return;
        }

        // The policy is set back to allow outbound before the rules are deleted, so there is no
        // moment when outbound traffic is blocked without the allow rules in place.
        await NetshAsync("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", cancellationToken);
        await NetshAsync($"advfirewall firewall delete rule name=\"{KillSwitchRulePrefix} Core\"", cancellationToken);
        await NetshAsync($"advfirewall firewall delete rule name=\"{KillSwitchRulePrefix} App\"", cancellationToken);
        await NetshAsync($"advfirewall firewall delete rule name=\"{KillSwitchRulePrefix} Endpoint\"", cancellationToken);
        _killSwitchEnabled = false;
    }

    private string ResolveCorePath()
    {
        // A relative VpnBinsPath is resolved against the app folder; for example, "bins" becomes
        // the app folder's bins\xray.exe on Windows.
        var folder = Path.IsPathRooted(_settings.VpnBinsPath)
            ? _settings.VpnBinsPath
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _settings.VpnBinsPath));
        return Path.Combine(folder, OperatingSystem.IsWindows() ? "xray.exe" : "xray");
    }

    private string WriteCoreConfig(ServerModel server, VpnServerConfig config, int inboundPort)
    {
        // An empty or blank EndpointHost falls back to the server's Host.
        var address = string.IsNullOrWhiteSpace(config.EndpointHost) ? server.Host : config.EndpointHost;
        // Anonymous type members are serialized under their own names, so these lowercase member
        // names become the JSON keys written to the config.
        var document = new
        {
            log = new { loglevel = "warning" },
            inbounds = new[]
            {
                new { tag = "http-in", listen = "127.0.0.1", port = inboundPort, protocol = "http" }
            },
            outbounds = new object[]
            {
                new
                {
                    tag = "proxy",
                    protocol = "vless",
                    settings = new
                    {
                        vnext = new[]
                        {
                            new
                            {
                                address,
                                port = config.Port,
                                users = new[] { new { id = config.UserId, encryption = "none", flow = config.Flow } }
                            }
                        }
                    },
                    streamSettings = new
                    {
                        network = "tcp",
                        security = "reality",
                        realitySettings = new
                        {
                            serverName = config.ServerName,
                            fingerprint = config.Fingerprint,
                            publicKey = config.PublicKey,
                            shortId = config.ShortId
                        }
                    }
                },
                new { tag = "direct", protocol = "freedom" }
            }
        };

        // The config is kept in a per-user folder named after the app and is overwritten on every
        // connect, so only the most recent server's settings remain on disk.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _settings.AppName, "xray");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "config.json");
        File.WriteAllText(path, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    private async Task<bool> InboundAcceptsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            // A completed TCP connect is taken as readiness; the using statement closes the probe
            // connection straight away.
            await client.ConnectAsync(IPAddress.Loopback, _inboundPort, cancellationToken);
            return true;
        }
        catch (SocketException)
        {
            // Only a SocketException means "not ready yet". Cancellation is not caught here, so it
            // propagates to the caller.
            return false;
        }
    }

    private static int FindFreePort()
    {
        // Port 0 lets the OS choose any free loopback port. The listener is stopped as soon as the
        // port number has been read.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A non-zero netsh exit code becomes an exception, so a multi-step caller stops at the first
    /// failed step.
    /// </summary>
    private static async Task NetshAsync(string arguments, CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("netsh could not be started.");
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("The firewall rule could not be changed.");
        }
    }

    /// <summary>
    /// The per-user WinINet proxy settings; applying them tells running programs to reload them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed record ProxySettings(bool Enabled, string Server, string Override)
    {
        /// <summary>
        /// Under HKEY_CURRENT_USER, so only the current user's proxy settings are read and changed.
        /// </summary>
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public static ProxySettings Read()
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key or value reads as proxy off, with an empty server and an empty
            // override.
            return new ProxySettings(
                Convert.ToInt32(key?.GetValue("ProxyEnable") ?? 0) != 0,
                key?.GetValue("ProxyServer") as string ?? string.Empty,
                key?.GetValue("ProxyOverride") as string ?? string.Empty);
        }

        public void Apply()
        {
            // CreateSubKey opens the key for writing, creating it if it does not exist.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("ProxyEnable", Enabled ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", Server, RegistryValueKind.String);
                key.SetValue("ProxyOverride", Override, RegistryValueKind.String);
            }

            // The registry values are written and the key closed before these two notifications go
            // out, so programs that reload their settings see the new values.
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
    }
}
