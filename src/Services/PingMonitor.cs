using System.Net.NetworkInformation;

namespace GalteTia.Desktop.App.Services;

public sealed class PingMonitor
{
    private readonly Queue<long> _latencyHistory = new();
    private PingSnapshot _lastSnapshot = new();
    /// <summary>
    /// MinValue marks that no probe has succeeded yet.
    /// </summary>
    private DateTimeOffset _lastSuccessAt = DateTimeOffset.MinValue;

    public async Task<PingSnapshot> SampleAsync(string host, CancellationToken cancellationToken)
    {
        foreach (var candidate in BuildTargets(host))
        {
            var probe = await ProbeHostAsync(candidate, cancellationToken);
            if (probe is not null)
            {
                _lastSnapshot = probe.Value;
                _lastSuccessAt = DateTimeOffset.UtcNow;
                return probe.Value;
            }
        }

        // Within 20 seconds of a success, the last ping and jitter are kept, but loss is reported
        // as 100.
        if (_lastSuccessAt != DateTimeOffset.MinValue && (DateTimeOffset.UtcNow - _lastSuccessAt) < TimeSpan.FromSeconds(20))
        {
            return new PingSnapshot(_lastSnapshot.PingMs, _lastSnapshot.JitterMs, 100);
        }

        return new PingSnapshot(0, 0, 100);
    }

    private static IEnumerable<string> BuildTargets(string preferredHost)
    {
        // A blank preferred host is skipped, so only the fallback address is probed.
        if (!string.IsNullOrWhiteSpace(preferredHost)) yield return preferredHost.Trim();
        yield return "1.1.1.1";
    }

    private async Task<PingSnapshot?> ProbeHostAsync(string host, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        var latencies = new List<long>();
        var failures = 0;
        // Each probe sends two pings with a 450 ms timeout each. Only the 80 ms pause between them
        // observes cancellation.
        for (var i = 0; i < 2; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(host, 450);
                if (reply.Status == IPStatus.Success)
                {
                    latencies.Add(reply.RoundtripTime);
                }
                else
                {
                    failures++;
                }
            }
            catch
            {
                // Any exception from the ping counts as a lost packet rather than aborting the
                // probe.
                failures++;
            }

            if (i == 0)
            {
                await Task.Delay(80, cancellationToken);
            }
        }

        if (latencies.Count == 0)
        {
            // Returning null tells SampleAsync to try the next target.
            return null;
        }

        var avg = latencies.Average();
        foreach (var value in latencies)
        {
            _latencyHistory.Enqueue(value);
        }

        while (_latencyHistory.Count > 24)
        {
            _latencyHistory.Dequeue();
        }

        var history = _latencyHistory.ToArray();
        var jitter = 0d;
        if (history.Length > 1)
        {
            for (var i = 1; i < history.Length; i++)
            {
                // Jitter is the mean absolute difference between consecutive history samples, e.g.
                // 20, 30, 25 gives (10 + 5) / 2 = 7.5, which rounds to 8.
                jitter += Math.Abs(history[i] - history[i - 1]);
            }

            jitter /= (history.Length - 1);
        }

        // One failure out of two pings gives 50; two failures return null before reaching this
        // line.
        var loss = (failures / 2d) * 100d;
        return new PingSnapshot((int)Math.Round(avg), (int)Math.Round(jitter), Math.Clamp(loss, 0, 100));
    }
}
