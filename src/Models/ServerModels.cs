/*
 * Models for the server catalog, the result of starting a connection, the VLESS Reality parameters
 * for a tunnel, the public network identity and speed test results. ServerModel.SupportsProtocol
 * compares protocol names after normalizing them, so aliases match. The two speed test records
 * compare by value, and the identity struct carries an Empty value and a HasValue check.
 */
namespace GalteTia.Desktop.App.Models;

public sealed class ServerModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CountryName { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string CountryDisplayName { get; set; } = string.Empty;
    public string FlagEmoji { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public bool IsPremium { get; set; }
    public List<string> Protocols { get; set; } = new();

    /// <summary>
    /// "xray" and "vless" count as "vless_reality", on either side of the comparison.
    /// </summary>
    public bool SupportsProtocol(string protocol)
    {
        var wanted = Normalize(protocol);
        // Example: Protocols holding " VLESS " and a request for "vless_reality" match, because "
        // VLESS " trims, lowercases and maps to "vless_reality". An empty Protocols list always
        // gives false.
        return Protocols.Any(item => Normalize(item) == wanted);
    }

    private static string Normalize(string? protocol)
    {
        // Null becomes empty, and trimming with invariant lowercasing makes case and surrounding
        // spaces irrelevant.
        var value = (protocol ?? string.Empty).Trim().ToLowerInvariant();
        return value is "xray" or "vless" ? "vless_reality" : value;
    }
}

public sealed class ConnectionStartResult
{
    public ServerModel Server { get; set; } = new();
    public string Protocol { get; set; } = string.Empty;
    /// <summary>
    /// Null when the server returns no log id; the heartbeat and disconnect calls in ApiClient need
    /// a non-null id.
    /// </summary>
    public long? ConnectionLogId { get; set; }
}

/// <summary>
/// What an Xray VLESS Reality outbound needs to reach the server.
/// </summary>
public sealed class VpnServerConfig
{
    /// <summary>
    /// Nullable, unlike the other fields, which start empty.
    /// </summary>
    public string? EndpointHost { get; set; }
    public int Port { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string ShortId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}

public sealed class NetworkIdentitySnapshot
{
    public string IpAddress { get; set; } = string.Empty;
    public string CountryName { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
}

/// <summary>
/// A positional record, so two results with the same four values are equal.
/// </summary>
public sealed record SpeedTestResult(int PingMs, int JitterMs, double DownloadMbps, double UploadMbps);

public readonly record struct SpeedTestNetworkIdentity(string PublicIp, string Country, string CountryCode)
{
    public static SpeedTestNetworkIdentity Empty { get; } = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// True when either the IP or the country has non-blank text; CountryCode alone does not count,
    /// and Empty gives false.
    /// </summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(PublicIp) || !string.IsNullOrWhiteSpace(Country);
}
