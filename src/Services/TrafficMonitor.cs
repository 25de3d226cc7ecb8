/*
 * Reports bytes received and sent on network adapters that look like they belong to a given tunnel
 * protocol, counted from the first sample that found data. Each Sample call re-selects the
 * adapters, sums their IPv4 counters and subtracts a baseline captured at that first sample. When
 * no adapter qualifies or none can be read, the previous snapshot is returned unchanged instead of
 * an error.
 */
using System.Net.NetworkInformation;

namespace GalteTia.Desktop.App.Services;

public sealed class TrafficMonitor
{
    private readonly string _protocol;
    /// <summary>
    /// Both baselines at zero means no baseline has been captured yet.
    /// </summary>
    private long _baselineIn;
    private long _baselineOut;
    private long _lastTotalIn;
    private long _lastTotalOut;

    public TrafficMonitor(string protocol)
    {
        // The protocol is lowercased here, so the switch in MatchesProtocol can compare it against
        // lowercase literals; a null protocol throws.
        _protocol = protocol.Trim().ToLowerInvariant();
    }

    public TrafficSnapshot Sample()
    {
        var interfaces = ResolveInterfaces();
        if (interfaces.Count == 0)
        {
            return new TrafficSnapshot(_lastTotalIn, _lastTotalOut);
        }

        long totalIn = 0;
        long totalOut = 0;
        var hasData = false;
        foreach (var networkInterface in interfaces)
        {
            // An adapter whose statistics cannot be read is skipped, and the other adapters still
            // count.
            try
            {
                var stats = networkInterface.GetIPv4Statistics();
                totalIn += stats.BytesReceived;
                totalOut += stats.BytesSent;
                hasData = true;
            }
            catch
            {
                continue;
            }
        }

        if (!hasData)
        {
            return new TrafficSnapshot(_lastTotalIn, _lastTotalOut);
        }

        // If the first readable totals are both zero, the baseline stays unset and is taken again
        // on the next sample.
        if (_baselineIn == 0 && _baselineOut == 0)
        {
            _baselineIn = totalIn;
            _baselineOut = totalOut;
        }

        // The value is clamped at zero in case the summed counters fall below the baseline, for
        // example when an adapter leaves the set. Example: a baseline of 1,000 and a current total
        // of 1,500 give 500.
        var normalizedIn = Math.Max(0, totalIn - _baselineIn);
        var normalizedOut = Math.Max(0, totalOut - _baselineOut);
        _lastTotalIn = normalizedIn;
        _lastTotalOut = normalizedOut;
        return new TrafficSnapshot(normalizedIn, normalizedOut);
    }

    private IReadOnlyList<NetworkInterface> ResolveInterfaces()
    {
        var all = NetworkInterface.GetAllNetworkInterfaces();
        var candidates = all
            .Where(i => i.OperationalStatus == OperationalStatus.Up)
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.NetworkInterfaceType != NetworkInterfaceType.Unknown)
            .Where(i => MatchesProtocol(i.Description) || MatchesProtocol(i.Name))
            .ToList();

        if (candidates.Count == 0 && (_protocol == "vless" || _protocol == "vless_reality"))
        {
            // For the vless protocols with no name match, any Ethernet, PPP or Wi-Fi adapter that
            // is up is counted instead.
            candidates = all
                .Where(i => i.OperationalStatus == OperationalStatus.Up)
                .Where(i => i.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ppp or NetworkInterfaceType.Wireless80211)
                .ToList();
        }

        if (candidates.Count == 0)
        {
            return Array.Empty<NetworkInterface>();
        }

        // Grouping by Id keeps one adapter per Id, so no adapter's bytes are summed twice.
        return candidates
            .GroupBy(i => i.Id)
            .Select(g => g.First())
            .ToArray();
    }

    private bool MatchesProtocol(string value)
    {
        // The match is a case-insensitive substring test, so short patterns are broad: "tun" also
        // matches "wintun". Unknown protocols fall back to "vpn" or "tun".
        var normalized = value.ToLowerInvariant();
        return _protocol switch
        {
            "openvpn" => normalized.Contains("tap") || normalized.Contains("wintun") || normalized.Contains("openvpn"),
            "wireguard" => normalized.Contains("wireguard") || normalized.Contains("wintun") || normalized.Contains("wg"),
            "vless" or "vless_reality" => normalized.Contains("galtetiavless") || normalized.Contains("wintun") || normalized.Contains("tun"),
            _ => normalized.Contains("vpn") || normalized.Contains("tun")
        };
    }
}
