/*
 * On each timer tick while a connection log id is set, refreshes traffic and ping metrics, then
 * sends them with the session length to the API as a heartbeat.
 */
using GalteTia.Desktop.App.Infrastructure;
using System.Net.Http;
using System.Threading;

namespace GalteTia.Desktop.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    #region Heartbeat & Session

    private async void HeartbeatTimer_Tick(object? sender, EventArgs e)
    {
        if (!_connectionLogId.HasValue) return;
        try
        {
            // Refreshing first means the heartbeat carries this tick's values rather than the
            // previous ones.
            await RefreshTrafficMetricsAsync(CancellationToken.None);
            await RefreshPingMetricsAsync(CancellationToken.None);

            // Only the heartbeat call gets a 10-second limit; both refreshes run uncancellable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The session duration is truncated, so 59.9 seconds is sent as 59, and it is 0 when
            // there is no stopwatch.
            await _apiClient.SendHeartbeatAsync(
                _connectionLogId.Value,
                BytesIn,
                BytesOut,
                sessionDurationSeconds: (int)(_sessionStopwatch?.Elapsed.TotalSeconds ?? 0),
                pingMs: PingMs,
                jitterMs: JitterMs,
                packetLossPercent: PacketLossPercent,
                cts.Token);
        }
        catch
        {
            // Heartbeat is best-effort; never let it break the UI loop.
        }
    }

    #endregion
}
