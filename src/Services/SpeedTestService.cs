/*
 * Measures latency, download and upload speed, and looks up the public IP and country. Every
 * request goes through one of two HttpClients built at construction: one ignores any proxy, and
 * the other uses the system default proxy with the current user's credentials. RunAsync runs
 * latency sampling, a timed download and a timed upload in that order. It reports each stage's
 * label through an optional callback before the stage starts. GetPublicIdentityAsync tries two
 * JSON lookup services and then an IP-only service, moving on whenever one fails or yields nothing
 * usable. Dispose releases both clients.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using GalteTia.Desktop.App.Models;

namespace GalteTia.Desktop.App.Services;

public sealed class SpeedTestService : IDisposable
{
    /// <summary>
    /// Both clients live as long as the service and are reused for every call; ResolveHttpClient
    /// picks one per request from the caller's useProxy flag.
    /// </summary>
    private readonly HttpClient _directHttp;
    private readonly HttpClient _proxyHttp;
    private readonly PingMonitor _pingMonitor = new();

    public SpeedTestService()
    {
        _directHttp = CreateHttpClient(false);
        _proxyHttp = CreateHttpClient(true);
    }

    /// <summary>
    /// Stages run strictly in sequence, so a failed or timed-out download throws out of this method
    /// before the upload starts, and no partial result is returned.
    /// </summary>
    public async Task<SpeedTestResult> RunAsync(CancellationToken cancellationToken, Action<string>? stageUpdate = null, bool useProxy = false)
    {
        var http = ResolveHttpClient(useProxy);

        stageUpdate?.Invoke("Measuring latency...");
        // The latency stage goes through the ping monitor with a fixed address; useProxy is not
        // passed to it, so only the download and upload honour the proxy choice.
        var pingSnapshot = await _pingMonitor.SampleAsync("1.1.1.1", cancellationToken);

        stageUpdate?.Invoke("Measuring download...");
        var downloadMbps = await MeasureDownloadMbpsAsync(http, cancellationToken);

        stageUpdate?.Invoke("Measuring upload...");
        var uploadMbps = await MeasureUploadMbpsAsync(http, cancellationToken);

        stageUpdate?.Invoke("Completed");
        return new SpeedTestResult(pingSnapshot.PingMs, pingSnapshot.JitterMs, downloadMbps, uploadMbps);
    }

    /// <summary>
    /// Each helper catches its own exceptions, cancellation included, so this method falls through
    /// to the next source instead of throwing. The last fallback uses "-" for the country with an
    /// empty code, or Empty when even the IP is blank.
    /// </summary>
    public async Task<SpeedTestNetworkIdentity> GetPublicIdentityAsync(CancellationToken cancellationToken, bool useProxy = false)
    {
        var http = ResolveHttpClient(useProxy);

        var fromIpApiCo = await TryFetchFromIpApiCoAsync(http, cancellationToken);
        if (fromIpApiCo is not null && fromIpApiCo.Value.HasValue)
        {
            return fromIpApiCo.Value;
        }

        var fromIpWhoIs = await TryFetchFromIpWhoIsAsync(http, cancellationToken);
        if (fromIpWhoIs is not null && fromIpWhoIs.Value.HasValue)
        {
            return fromIpWhoIs.Value;
        }

        var ip = await TryFetchIpFromIpifyAsync(http, cancellationToken);
        return string.IsNullOrWhiteSpace(ip) ? SpeedTestNetworkIdentity.Empty : new SpeedTestNetworkIdentity(ip.Trim(), "-", string.Empty);
    }

    private async Task<SpeedTestNetworkIdentity?> TryFetchFromIpApiCoAsync(HttpClient http, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync("https://ipapi.co/json/", cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            var root = doc.RootElement;
            // Missing or null fields become empty strings. A result is built when at least the IP
            // or the country name is non-blank, so a body carrying only a country still yields an
            // identity with an empty IP.
            var ip = root.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() ?? string.Empty : string.Empty;
            var country = root.TryGetProperty("country_name", out var countryEl) ? countryEl.GetString() ?? string.Empty : string.Empty;
            var countryCode = root.TryGetProperty("country", out var codeEl) ? codeEl.GetString() ?? string.Empty : string.Empty;
            // The alternate IP field is read only when the primary "ip" field is blank.
            if (string.IsNullOrWhiteSpace(ip) && root.TryGetProperty("ip_address", out var legacyIp))
            {
                ip = legacyIp.GetString() ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(country)
                ? null
                : new SpeedTestNetworkIdentity(ip.Trim(), country.Trim(), countryCode.Trim());
        }
        catch
        {
            return null;
        }
    }

    private async Task<SpeedTestNetworkIdentity?> TryFetchFromIpWhoIsAsync(HttpClient http, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync("https://ipwho.is/", cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = doc.RootElement;

            // An explicit false success flag is treated as a failed lookup even though the HTTP
            // status was successful.
            if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
            {
                return null;
            }

            var ip = root.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() ?? string.Empty : string.Empty;
            var country = root.TryGetProperty("country", out var countryEl) ? countryEl.GetString() ?? string.Empty : string.Empty;
            var countryCode = root.TryGetProperty("country_code", out var codeEl) ? codeEl.GetString() ?? string.Empty : string.Empty;

            return string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(country)
                ? null
                : new SpeedTestNetworkIdentity(ip.Trim(), country.Trim(), countryCode.Trim());
        }
        catch
        {
            return null;
        }
    }

    private async Task<string> TryFetchIpFromIpifyAsync(HttpClient http, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync("https://api.ipify.org?format=json", cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = doc.RootElement;
            return root.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private async Task<double> MeasureDownloadMbpsAsync(HttpClient http, CancellationToken cancellationToken)
    {
        var url = "https://speed.cloudflare.com/__down?bytes=8000000";
        // ResponseHeadersRead lets this call return once the headers arrive, so the stopwatch
        // below times only the body transfer, not connection setup or server wait.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The buffer is overwritten on every read because only the byte count is used.
        var buffer = new byte[64 * 1024];
        long totalRead = 0;
        var sw = Stopwatch.StartNew();

        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                break;
            }

            totalRead += read;
        }

        sw.Stop();
        // The 1 ms floor prevents division by zero. Example: 8,000,000 bytes in 2 s gives
        // 64,000,000 bits / 2,000,000 = 32 Mbps, in decimal megabits.
        var seconds = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        return (totalRead * 8.0) / (seconds * 1_000_000.0);
    }

    private async Task<double> MeasureUploadMbpsAsync(HttpClient http, CancellationToken cancellationToken)
    {
        var payload = new byte[2_000_000];
        Random.Shared.NextBytes(payload);

        using var content = new ByteArrayContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // The timed span covers the whole POST, including connection setup and waiting for the
        // response, unlike the download timing. Example: 2,000,000 bytes in 4 s gives 16,000,000
        // bits / 4,000,000 = 4 Mbps.
        var sw = Stopwatch.StartNew();
        using var response = await http.PostAsync("https://speed.cloudflare.com/__up", content, cancellationToken);
        response.EnsureSuccessStatusCode();
        sw.Stop();

        var seconds = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        var bits = payload.Length * 8.0;
        return bits / (seconds * 1_000_000.0);
    }

    public void Dispose()
    {
        _directHttp.Dispose();
        _proxyHttp.Dispose();
    }

    private static HttpClient CreateHttpClient(bool useProxy)
    {
        // Each client takes ownership of its handler, so disposing the client also disposes the
        // handler. The 25-second Timeout applies to each request made through the client.
        var handler = new HttpClientHandler
        {
            UseProxy = useProxy,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        if (useProxy)
        {
            handler.Proxy = WebRequest.DefaultWebProxy;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
        }

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25)
        };
    }

    private HttpClient ResolveHttpClient(bool useProxy)
    {
        return useProxy ? _proxyHttp : _directHttp;
    }
}
