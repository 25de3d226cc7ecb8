/*
 * Watches a live VPN session and loads the profile pages' data. Each monitor tick checks network
 * availability and then tunnel health. On failure it either replays the last connection through
 * the API client and VPN engine, or tears the session down via HandleNetworkLossAsync. Flags such
 * as _reconnectInProgress, _isHandlingNetworkLoss, IsBusy and the sampling and loading flags stop
 * overlapping async calls from running the same work twice, because timer ticks and commands can
 * arrive while earlier awaits are pending. The profile loaders share one pattern: a loading flag,
 * a load timestamp for a short cache, a 20-second timeout, and a status string. Logout clears the
 * session, the lists and every timestamp.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Runs on each monitor timer tick and decides between doing nothing, ending the session, or
    /// attempting a reconnect.
    /// </summary>
    private async void MonitorTimer_Tick(object? sender, EventArgs e)
    {
        // A tick is skipped when there is no session, when another operation holds IsBusy, or
        // while a reconnect or loss teardown is already under way. A tick can fire while an
        // earlier tick is still awaiting, so these checks keep recovery from starting twice.
        if (!IsConnected ||
            IsBusy ||
            _reconnectInProgress ||
            _isHandlingNetworkLoss)
        {
            return;
        }

        // With no network at all, the session is ended at once without probing the tunnel, and no
        // reconnect is tried even when AutoReconnectEnabled is on.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            await HandleNetworkLossAsync("Internet disconnected. VPN is now disconnected.");
            return;
        }

        bool tunnelHealthy;
        try
        {
            // The health probe gets eight seconds. A timeout or any exception from the engine
            // counts as an unhealthy tunnel instead of escaping the tick.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            tunnelHealthy = await _vpnEngine.IsTunnelHealthyAsync(probeCts.Token);
        }
        catch
        {
            tunnelHealthy = false;
        }

        if (tunnelHealthy)
        {
            return;
        }

        // With auto-reconnect off, a failed probe ends the session the same way a network loss
        // does, only with a different message.
        if (!AutoReconnectEnabled)
        {
            await HandleNetworkLossAsync("Connection dropped. VPN is now disconnected.");
            return;
        }

        // Set before the transition so ticks that arrive during the reconnect, which can take up
        // to 30 seconds, return early. The finally clears it whether the reconnect succeeded or
        // ended in HandleNetworkLossAsync.
        _reconnectInProgress = true;
        try
        {
            // Stops the heartbeat and the sampling and UI timers, and marks the session
            // disconnected, before the attempt. The metrics therefore show defaults while
            // reconnecting.
            PrepareForReconnectTransition();
            StatusMessage = "Connection dropped. Reconnecting...";
            await AttemptReconnectAsync();
        }
        finally
        {
            _reconnectInProgress = false;
        }
    }

    /// <summary>
    /// Replays the last connection in this order: ask the API to start a connection for the last
    /// server and protocol, fetch that server's config, connect the engine, verify tunnel health,
    /// re-enable the kill switch if wanted, then restart all monitoring. A single 30-second token
    /// covers every step. Any exception, including that timeout, falls into the catch and ends the
    /// session.
    /// </summary>
    private async Task AttemptReconnectAsync()
    {
        // Without a remembered server there is nothing to reconnect to, so the session is ended
        // instead.
        if (_lastServer is null)
        {
            await HandleNetworkLossAsync("Connection dropped. VPN is now disconnected.");
            return;
        }

        try
        {
            IsBusy = true;

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var requestedProtocol = NormalizeProtocol(_lastProtocol);
            var connectResult = await _apiClient.StartConnectionAsync(_lastServer.Id, requestedProtocol, cts.Token);
            // The API may hand back a different server. A returned Id of 0 or less is treated as
            // no server, so the remembered one is kept. For example, a result with Id 0 makes the
            // config request and the engine connect use _lastServer.
            var server = connectResult.Server.Id > 0 ? connectResult.Server : _lastServer;
            var protocol = NormalizeProtocol(connectResult.Protocol);
            // Assigned before the engine connects. If a later step throws, the id stays set until
            // HandleNetworkLossAsync resets it to null.
            _connectionLogId = connectResult.ConnectionLogId;
            var config = await _apiClient.GetServerConfigAsync(server.Id, protocol, cts.Token);

            await _vpnEngine.ConnectAsync(server, protocol, config, cts.Token);
            // The reconnect counts only once this health check passes. A throw here skips the kill
            // switch and all the state updates below.
            await EnsureTunnelHealthyAsync(cts.Token);

            if (KillSwitchEnabled)
            {
                await _vpnEngine.EnableKillSwitchAsync(protocol, config, cts.Token);
            }

            // Connection state is updated only after every remote step has succeeded. A failure
            // therefore leaves IsConnected false, as PrepareForReconnectTransition set it.
            IsConnected = true;
            StatusMessage = "Reconnected.";
            _lastServer = server;
            _lastProtocol = protocol;
            UpdateConnectedServer(server);
            // The ping host is recomputed from the new config. New monitor instances replace the
            // old ones, with the traffic monitor built for the protocol the server actually
            // granted rather than the one requested.
            _pingHost = ResolvePingHost(server, config);
            _trafficMonitor = new TrafficMonitor(protocol);
            _pingMonitor = new PingMonitor();
            StartHeartbeat();
            StartUiTimer();
            StartTrafficTimer();
            StartPingTimer();
        }
        catch (Exception)
        {
            // Network availability is checked again after the failure only to choose which message
            // the user sees.
            var message = !NetworkInterface.GetIsNetworkAvailable()
                ? "Internet disconnected. VPN is now disconnected."
                : "Connection dropped. Reconnect failed, VPN disconnected.";
            await HandleNetworkLossAsync(message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Pauses heartbeat, traffic, ping and UI timers and zeroes the metrics, but leaves the engine
    /// and kill switch alone. It does not call StopMonitor, so the monitor timer keeps ticking and
    /// relies on _reconnectInProgress to skip.
    /// </summary>
    private void PrepareForReconnectTransition()
    {
        StopHeartbeat();
        StopTrafficTimer();
        StopPingTimer();
        StopUiTimer();

        IsConnected = false;
        ResetMetrics();
    }

    /// <summary>
    /// Ends a session after the network or tunnel is lost. The flag check makes a second call
    /// return at once while a teardown is running. The order is: signal the pending connect, stop
    /// every timer including the monitor, clean up the engine, call SafeDisconnectOnFailure, then
    /// reset state and show the message.
    /// </summary>
    private async Task HandleNetworkLossAsync(string message)
    {
        if (_isHandlingNetworkLoss)
        {
            return;
        }

        _isHandlingNetworkLoss = true;
        try
        {
            // Signals cancellation on _connectCts when one exists. The null check covers the case
            // where no connect token has been created.
            _connectCts?.Cancel();
            StopHeartbeat();
            StopMonitor();
            StopTrafficTimer();
            StopPingTimer();
            StopUiTimer();

            try
            {
                // Both engine calls share one 8-second budget inside one try. If DisconnectAsync
                // throws, DisableKillSwitchAsync is skipped.
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _vpnEngine.DisconnectAsync(cleanupCts.Token);
                await _vpnEngine.DisableKillSwitchAsync(cleanupCts.Token);
            }
            catch
            {
                // Best effort cleanup only.
            }

            await SafeDisconnectOnFailure();

            IsConnected = false;
            // Clears the transition flags here as well, including _reconnectInProgress, which
            // MonitorTimer_Tick would otherwise clear only in its own finally.
            _isConnectionTransition = false;
            _reconnectInProgress = false;
            _connectionLogId = null;
            ResetMetrics();
            StatusMessage = message;
        }
        finally
        {
            // Ensure UI is never stuck in busy/disconnect locked state after network loss.
            IsBusy = false;
            // Command availability is refreshed after IsBusy drops. The reentrancy flag is
            // released last, so a call arriving during this block still returns early.
            RaiseCommandStates();
            _isHandlingNetworkLoss = false;
        }
    }

    /// <summary>
    /// Returns every displayed metric to its disconnected default. Nulling _lastPingSampleAt means
    /// the first ping after the next connect runs at once instead of waiting out the four-second
    /// spacing.
    /// </summary>
    private void ResetMetrics()
    {
        BytesIn = 0;
        BytesOut = 0;
        PingMs = 0;
        JitterMs = 0;
        PacketLossPercent = 0;
        ConnectionDurationText = "00:00:00";
        DownloadRateText = "0 KB/s";
        UploadRateText = "0 KB/s";
        ConnectedCountryText = "Not connected yet";
        ConnectedServerIpText = string.Empty;
        _lastTrafficSampleAt = null;
        _lastPingSampleAt = null;
    }

    /// <summary>
    /// Takes one traffic sample unless the session is down or a previous sample is still running,
    /// as the _isTrafficSampling flag shows. Errors and cancellation are swallowed so a monitor
    /// problem never ends the session.
    /// </summary>
    private async Task RefreshTrafficMetricsAsync(CancellationToken cancellationToken)
    {
        if (!IsConnected || _isTrafficSampling)
        {
            return;
        }

        _isTrafficSampling = true;
        try
        {
            // Without a traffic monitor, the snapshot repeats the current totals, so UpdateRates
            // sees no change. Sample runs on the thread pool through Task.Run, whose token only
            // stops a run that has not yet started.
            var snapshot = _trafficMonitor is null
                ? new TrafficSnapshot(BytesIn, BytesOut)
                : await Task.Run(_trafficMonitor.Sample, cancellationToken);

            BytesIn = snapshot.BytesIn;
            BytesOut = snapshot.BytesOut;
            UpdateRates(snapshot);
        }
        catch (OperationCanceledException)
        {
            // ignore cancellation during monitor shutdown
        }
        catch
        {
            // do not interrupt the VPN session for a transient monitor error
        }
        finally
        {
            _isTrafficSampling = false;
        }
    }

    /// <summary>
    /// Takes a ping sample at most once every four seconds, each capped at three seconds and linked
    /// to the caller's token. For example, a sample at 0 s runs, a tick at 2 s returns early, and a
    /// tick at 4 s samples again. _lastPingSampleAt is set only on success, so a failed sample is
    /// retried on the next tick and the last values stay on screen.
    /// </summary>
    private async Task RefreshPingMetricsAsync(CancellationToken cancellationToken)
    {
        if (!IsConnected || _isPingSampling || _pingMonitor is null)
        {
            return;
        }

        _isPingSampling = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (_lastPingSampleAt is not null &&
                now - _lastPingSampleAt.Value < TimeSpan.FromSeconds(4))
            {
                return;
            }

            using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pingCts.CancelAfter(TimeSpan.FromSeconds(3));
            var snapshot = await _pingMonitor.SampleAsync(_pingHost, pingCts.Token);
            PingMs = snapshot.PingMs;
            JitterMs = snapshot.JitterMs;
            PacketLossPercent = snapshot.PacketLossPercent;
            _lastPingSampleAt = now;
        }
        catch (OperationCanceledException)
        {
            // ignore cancellation during monitor shutdown
        }
        catch
        {
            // ignore periodic ping failures and retain last known values
        }
        finally
        {
            _isPingSampling = false;
        }
    }

    /// <summary>
    /// Picks the first non-blank of the config's endpoint host, the server host and the server IP.
    /// It returns an empty string when all three are blank, and that empty string is passed to the
    /// ping monitor as is.
    /// </summary>
    private static string ResolvePingHost(ServerModel server, VpnServerConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.EndpointHost))
        {
            return config.EndpointHost;
        }

        if (!string.IsNullOrWhiteSpace(server.Host))
        {
            return server.Host;
        }

        if (!string.IsNullOrWhiteSpace(server.IpAddress))
        {
            return server.IpAddress;
        }

        return string.Empty;
    }

    /// <summary>
    /// Re-evaluates CanExecute for every bound command. It is called after state flags such as
    /// IsBusy or IsAuthenticated change, so buttons enable and disable to match.
    /// </summary>
    private void RaiseCommandStates()
    {
        LoginCommand.RaiseCanExecuteChanged();
        RegisterCommand.RaiseCanExecuteChanged();
        VerifyOtpCommand.RaiseCanExecuteChanged();
        ResendOtpCommand.RaiseCanExecuteChanged();
        SendPasswordResetCommand.RaiseCanExecuteChanged();
        RefreshServersCommand.RaiseCanExecuteChanged();
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        ToggleConnectionCommand.RaiseCanExecuteChanged();
        SubmitPasswordChangeCommand.RaiseCanExecuteChanged();
        RefreshSubscriptionCommand.RaiseCanExecuteChanged();
        OpenCancelSubscriptionCommand.RaiseCanExecuteChanged();
        ConfirmCancelSubscriptionCommand.RaiseCanExecuteChanged();
        RefreshPaymentsCommand.RaiseCanExecuteChanged();
        ContinuePaymentCenterCommand.RaiseCanExecuteChanged();
        ApplyCouponCommand.RaiseCanExecuteChanged();
        CheckCouponCommand.RaiseCanExecuteChanged();
        RefreshNotificationsCommand.RaiseCanExecuteChanged();
        RefreshAnnouncementsCommand.RaiseCanExecuteChanged();
        RefreshConnectedDevicesCommand.RaiseCanExecuteChanged();
        LogoutOtherDevicesCommand.RaiseCanExecuteChanged();
        LogoutDeviceCommand.RaiseCanExecuteChanged();
        LogoutCommand.RaiseCanExecuteChanged();
        MarkAllNotificationsReadCommand.RaiseCanExecuteChanged();
        RunSpeedTestCommand.RaiseCanExecuteChanged();
        RefreshSupportTicketsCommand.RaiseCanExecuteChanged();
        SubmitSupportTicketCommand.RaiseCanExecuteChanged();
        CloseSupportTicketCommand.RaiseCanExecuteChanged();
        SubmitFeedbackCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs the speed test and the public identity lookup at the same time under one 35-second
    /// token. The proxy endpoint is used only when connected and the engine works through the
    /// system proxy. When connected, the backend's network identity then overrides the IP, country
    /// and code, field by field, wherever its value is non-blank.
    /// </summary>
    private async Task RunSpeedTestAsync()
    {
        if (!IsAuthenticated || IsSpeedTestRunning)
        {
            return;
        }

        IsSpeedTestRunning = true;
        try
        {
            SpeedTestStatusText = "Starting test";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            var useProxyEndpoint = IsConnected && _vpnEngine.UsesSystemProxy;
            var speedTask = _speedTestService.RunAsync(
                cts.Token,
                stage => SpeedTestStatusText = stage,
                useProxyEndpoint);
            var identityTask = _speedTestService.GetPublicIdentityAsync(cts.Token, useProxyEndpoint);
            // WhenAll throws if either task fails, so a failed identity lookup also discards the
            // speed results. The two awaits below only read results that are already complete.
            await Task.WhenAll(speedTask, identityTask);
            var result = await speedTask;
            var identity = await identityTask;

            NetworkIdentitySnapshot? networkIdentity = null;
            if (IsConnected)
            {
                try
                {
                    using var identityCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    networkIdentity = await _apiClient.GetNetworkIdentityAsync(identityCts.Token);
                }
                catch
                {
                    // identity should not block speed test output
                    networkIdentity = null;
                }
            }

            // A value of zero or less shows as "N/A". The gauge uses the higher of the two rates:
            // 48.237 down and 12.5 up gives a gauge of "48.2" and a peak of "48.24 Mbps".
            SpeedTestPingText = result.PingMs > 0 ? $"{result.PingMs} ms" : "N/A";
            SpeedTestJitterText = result.JitterMs > 0 ? $"{result.JitterMs} ms" : "N/A";
            SpeedTestDownloadText = result.DownloadMbps > 0 ? $"{result.DownloadMbps:0.00} Mbps" : "N/A";
            SpeedTestUploadText = result.UploadMbps > 0 ? $"{result.UploadMbps:0.00} Mbps" : "N/A";
            var peak = Math.Max(result.DownloadMbps, result.UploadMbps);
            SpeedTestGaugeText = peak > 0 ? $"{peak:0.0}" : "0.0";
            SpeedTestPeakText = peak > 0 ? $"{peak:0.00} Mbps" : "N/A";

            var publicIp = identity.PublicIp;
            var country = identity.Country;
            var countryCode = identity.CountryCode;
            if (networkIdentity is not null)
            {
                if (!string.IsNullOrWhiteSpace(networkIdentity.IpAddress))
                {
                    publicIp = networkIdentity.IpAddress;
                }

                if (!string.IsNullOrWhiteSpace(networkIdentity.CountryName))
                {
                    country = networkIdentity.CountryName;
                }

                if (!string.IsNullOrWhiteSpace(networkIdentity.CountryCode))
                {
                    countryCode = networkIdentity.CountryCode;
                }
            }

            // A blank value and a literal "-" both display as "-".
            SpeedTestPublicIpText = string.IsNullOrWhiteSpace(publicIp) || publicIp.Equals("-", StringComparison.Ordinal)
                ? "-"
                : publicIp;
            SpeedTestCountryText = string.IsNullOrWhiteSpace(country) || country.Equals("-", StringComparison.Ordinal)
                ? "-"
                : country;
            // The flag image address is built from the normalized code in lower case. When
            // normalization yields a blank code, the address stays empty.
            var normalizedCountryCode = CountryFlagConverter.NormalizeCountryCode(countryCode);
            SpeedTestCountryFlagUrl = string.IsNullOrWhiteSpace(normalizedCountryCode)
                ? string.Empty
                : $"https://flagcdn.com/w80/{normalizedCountryCode.ToLowerInvariant()}.png";
            // Stamped in local time, unlike the UTC timestamps used for caching.
            SpeedTestTestedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SpeedTestStatusText = "Completed";
        }
        catch (Exception ex)
        {
            // The 35-second timeout surfaces as TaskCanceledException and only clears the status.
            // Any other error shows the translated failure text. In both cases the result texts
            // from an earlier run stay as they were.
            if (ex is TaskCanceledException)
            {
                SpeedTestStatusText = string.Empty;
            }
            else
            {
                SpeedTestStatusText = LocalizationService.Instance.Translate("Speed test failed. Check connection and try again.");
            }
        }
        finally
        {
            IsSpeedTestRunning = false;
        }
    }

    /// <summary>
    /// Refreshes the subscription and the device counts for the profile summary, unless it was
    /// loaded within the last two minutes and no refresh is forced. The two requests run one after
    /// the other under one 20-second token. The timestamp is written only at the end, so any
    /// failure leaves the cache unset and the next call tries again.
    /// </summary>
    private async Task EnsureProfileSummaryLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profileSummaryLoadedAt.HasValue &&
            now - _profileSummaryLoadedAt.Value < TimeSpan.FromMinutes(2))
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var subscription = await _apiClient.GetProfileSubscriptionDataAsync(cts.Token);
            var deviceSummary = await _apiClient.GetProfileDeviceSummaryAsync(cts.Token);
            ApplySubscriptionData(subscription);

            // A negative active count from the server is stored as 0.
            _profileActiveDevices = Math.Max(0, deviceSummary.ActiveDevices);
            // Total is kept at 1 or more.
            _profileTotalDevices = Math.Max(1, deviceSummary.TotalDevices);
            _profileCanManageOtherDevices = deviceSummary.CanManageOtherDevices;
            // These properties are derived from the device fields, so each is raised by hand. The
            // logout-others command is re-evaluated because the permission it depends on may have
            // changed.
            OnPropertyChanged(nameof(ProfileDevicesSummary));
            OnPropertyChanged(nameof(ProfileDevicesPercent));
            OnPropertyChanged(nameof(ProfileTotalRegisteredText));
            OnPropertyChanged(nameof(ProfileDevicesConnectedBadgeText));
            OnPropertyChanged(nameof(ProfileSavedDevicesBadgeText));
            OnPropertyChanged(nameof(ProfileCanManageOtherDevices));
            LogoutOtherDevicesCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ProfileDeviceAccessDescription));
            OnPropertyChanged(nameof(HasOtherActiveDevices));
            _profileSummaryLoadedAt = now;
        }
        catch
        {
            // Keep silent. Detailed sections can retry on demand.
        }
    }

    /// <summary>
    /// Loads the subscription page unless a load is already running or the data is under two
    /// minutes old. Errors show as a friendly message in the page status instead of being thrown.
    /// </summary>
    private async Task EnsureSubscriptionPageDataLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated || IsProfileSubscriptionLoading)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profileSubscriptionLoadedAt.HasValue &&
            now - _profileSubscriptionLoadedAt.Value < TimeSpan.FromMinutes(2))
        {
            return;
        }

        IsProfileSubscriptionLoading = true;
        ProfileSubscriptionStatus = LocalizationService.Instance.Translate("Loading subscription...");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var subscription = await _apiClient.GetProfileSubscriptionDataAsync(cts.Token);
            ApplySubscriptionData(subscription);

            // An empty plan list produces a translated notice. Otherwise the status is cleared.
            ProfileSubscriptionStatus = ProfilePlans.Count == 0
                ? LocalizationService.Instance.Translate("No plans available for this account right now.")
                : string.Empty;
            _profileSubscriptionLoadedAt = now;
            // Marking the summary as loaded too means EnsureProfileSummaryLoadedAsync skips for
            // the next two minutes, including its device summary request.
            _profileSummaryLoadedAt = now;
        }
        catch (Exception ex)
        {
            ProfileSubscriptionStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfileSubscriptionLoading = false;
        }
    }

    /// <summary>
    /// Cancels the subscription only while the cancel option is shown and no cancellation is
    /// already running. On success it forces a reload of the subscription page.
    /// </summary>
    private async Task ConfirmCancelSubscriptionAsync()
    {
        if (!IsAuthenticated || IsSubscriptionCancellationInProgress || !ShowCancelSubscription)
        {
            return;
        }

        IsSubscriptionCancellationInProgress = true;
        StatusMessage = LocalizationService.Instance.Translate("Cancelling subscription...");

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _apiClient.CancelSubscriptionAsync(cts.Token);
            StatusMessage = LocalizationService.Instance.Translate("Subscription cancellation scheduled. You'll keep access until expiry.");
            // The forced reload bypasses the two-minute cache. It catches its own errors, so a
            // failed reload shows up in ProfileSubscriptionStatus while StatusMessage keeps the
            // success text.
            await EnsureSubscriptionPageDataLoadedAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            StatusMessage = BuildFriendlyError(ex);
        }
        finally
        {
            IsSubscriptionCancellationInProgress = false;
        }
    }

    /// <summary>
    /// Loads up to 50 payments, cached for two minutes and guarded by IsProfilePaymentsLoading.
    /// </summary>
    private async Task EnsurePaymentsLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated || IsProfilePaymentsLoading)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profilePaymentsLoadedAt.HasValue &&
            now - _profilePaymentsLoadedAt.Value < TimeSpan.FromMinutes(2))
        {
            return;
        }

        IsProfilePaymentsLoading = true;
        ProfilePaymentsStatus = LocalizationService.Instance.Translate("Loading payments...");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var payments = await _apiClient.GetProfilePaymentsAsync(50, cts.Token);
            ReplaceCollection(ProfilePayments, payments);
            // IsProfilePaymentsEmpty depends on the collection, so it is raised by hand after the
            // replacement.
            OnPropertyChanged(nameof(IsProfilePaymentsEmpty));
            ProfilePaymentsStatus = ProfilePayments.Count == 0
                ? LocalizationService.Instance.Translate("No payment history found.")
                : string.Empty;
            _profilePaymentsLoadedAt = now;
        }
        catch (Exception ex)
        {
            ProfilePaymentsStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfilePaymentsLoading = false;
        }
    }

    /// <summary>
    /// Loads up to 50 notifications, cached for two minutes.
    /// </summary>
    private async Task EnsureNotificationsLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated || IsProfileNotificationsLoading)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profileNotificationsLoadedAt.HasValue &&
            now - _profileNotificationsLoadedAt.Value < TimeSpan.FromMinutes(2))
        {
            return;
        }

        IsProfileNotificationsLoading = true;
        ProfileNotificationsStatus = LocalizationService.Instance.Translate("Loading notifications...");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var notifications = await _apiClient.GetProfileNotificationsAsync(50, cts.Token);
            ReplaceCollection(ProfileNotifications, notifications);
            // The unread count is recomputed from the fetched list, so it covers only those 50
            // items at most.
            ProfileUnreadNotificationsCount = ProfileNotifications.Count(item => item.IsUnread);
            ProfileNotificationsStatus = ProfileNotifications.Count == 0
                ? LocalizationService.Instance.Translate("No new notifications.")
                : string.Empty;
            _profileNotificationsLoadedAt = now;
        }
        catch (Exception ex)
        {
            ProfileNotificationsStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfileNotificationsLoading = false;
        }
    }

    /// <summary>
    /// Requests at most 20 announcements for the "windows" platform, cached for two minutes.
    /// </summary>
    private async Task EnsureAnnouncementsLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated || IsProfileAnnouncementsLoading)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profileAnnouncementsLoadedAt.HasValue &&
            now - _profileAnnouncementsLoadedAt.Value < TimeSpan.FromMinutes(2))
        {
            return;
        }

        IsProfileAnnouncementsLoading = true;
        ProfileAnnouncementsStatus = LocalizationService.Instance.Translate("Loading announcements...");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var announcements = await _apiClient.GetProfileAnnouncementsAsync("windows", 20, cts.Token);
            ReplaceCollection(ProfileAnnouncements, announcements);
            ProfileAnnouncementsStatus = ProfileAnnouncements.Count == 0
                ? LocalizationService.Instance.Translate("No announcements at the moment.")
                : string.Empty;
            _profileAnnouncementsLoadedAt = now;
        }
        catch (Exception ex)
        {
            ProfileAnnouncementsStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfileAnnouncementsLoading = false;
        }
    }

    /// <summary>
    /// Loads the device list together with its summary counts. The cache here lasts one minute
    /// instead of two, and both the device and summary timestamps are refreshed on success.
    /// </summary>
    private async Task EnsureConnectedDevicesLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated || IsProfileDevicesLoading)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!forceRefresh &&
            _profileDevicesLoadedAt.HasValue &&
            now - _profileDevicesLoadedAt.Value < TimeSpan.FromMinutes(1))
        {
            return;
        }

        IsProfileDevicesLoading = true;
        ProfileDevicesStatus = "Loading connected devices...";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var devicesData = await _apiClient.GetProfileConnectedDevicesAsync(cts.Token);
            _profileActiveDevices = Math.Max(0, devicesData.Summary.ActiveDevices);
            _profileTotalDevices = Math.Max(1, devicesData.Summary.TotalDevices);
            _profileCanManageOtherDevices = devicesData.Summary.CanManageOtherDevices;
            ReplaceCollection(ProfileConnectedDevices, devicesData.Devices);
            OnPropertyChanged(nameof(ProfileDevicesSummary));
            OnPropertyChanged(nameof(ProfileDevicesPercent));
            OnPropertyChanged(nameof(ProfileTotalRegisteredText));
            OnPropertyChanged(nameof(ProfileDevicesConnectedBadgeText));
            OnPropertyChanged(nameof(ProfileSavedDevicesBadgeText));
            OnPropertyChanged(nameof(ProfileCanManageOtherDevices));
            LogoutOtherDevicesCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ProfileDeviceAccessDescription));
            OnPropertyChanged(nameof(HasProfileConnectedDevices));
            OnPropertyChanged(nameof(HasOtherActiveDevices));
            // When the list is empty, the message depends on whether this device may manage
            // others.
            ProfileDevicesStatus = devicesData.Devices.Count == 0
                ? (ProfileCanManageOtherDevices ? "No device history found yet." : "This device cannot manage other devices.")
                : string.Empty;
            _profileDevicesLoadedAt = now;
            _profileSummaryLoadedAt = now;
        }
        catch (Exception ex)
        {
            ProfileDevicesStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfileDevicesLoading = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then ends any session or one in transition before clearing the login.
    /// IsBusy is raised only after DisconnectAsync returns.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (!IsAuthenticated || IsBusy)
        {
            return;
        }

        var confirmation = LocalizationService.Instance.Translate("Are you sure you want to log out?");
        var captionText = LocalizationService.Instance.Translate("Logout");
        var confirmationResult = MessageBox.Show(
            confirmation,
            captionText,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmationResult != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            if (IsConnected || _isConnectionTransition)
            {
                await DisconnectAsync();
            }

            IsBusy = true;
            // The API token is cleared before the session object and all user-bound lists.
            _apiClient.SetAuthToken(string.Empty);
            _session = null;

            IsAuthenticated = false;
            Servers.Clear();
            SupportTickets.Clear();
            AboutSocialLinks.Clear();
            ProfilePlans.Clear();
            ProfilePayments.Clear();
            ProfileNotifications.Clear();
            ProfileAnnouncements.Clear();
            ProfileConnectedDevices.Clear();
            ProfilePaymentMethods.Clear();
            // The load times go with the lists, so the next sign-in loads every page again.
            _profileSummaryLoadedAt = null;
            _profileSubscriptionLoadedAt = null;
            _profilePaymentsLoadedAt = null;
            _profileNotificationsLoadedAt = null;
            _profileAnnouncementsLoadedAt = null;
            _profileDevicesLoadedAt = null;
            _profilePaymentMethodsLoadedAt = null;
            _supportTicketsLoadedAt = null;
            _managedContentLoadedAt = null;
            ResetMetrics();
            ResetAuthMessages();
            ClearRegisterFields();
            SetCurrentPage("home");
        }
        catch (Exception ex)
        {
            // Errors become a status message, and the finally still releases IsBusy and refreshes
            // the commands.
            StatusMessage = BuildAuthError(ex, "We couldn’t sign you out right now. Please try again.");
        }
        finally
        {
            IsBusy = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Revokes every other session and then forces a reload of the device list. On success, the
    /// reload sets its own status afterwards: empty when devices remain listed, or its empty-list
    /// notice.
    /// </summary>
    private async Task LogoutOtherDevicesAsync()
    {
        if (!IsAuthenticated || IsRevokingOtherDevices || !ProfileCanManageOtherDevices)
        {
            return;
        }

        IsRevokingOtherDevices = true;
        try
        {
            ProfileDevicesStatus = "Logging out other devices...";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var revokedCount = await _apiClient.RevokeOtherSessionsAsync(cts.Token);
            ProfileDevicesStatus = revokedCount > 0
                ? $"Logged out {revokedCount} other device(s)."
                : "No other active devices to log out.";
            await EnsureConnectedDevicesLoadedAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            ProfileDevicesStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsRevokingOtherDevices = false;
        }
    }

    /// <summary>
    /// Allows logging out only another device that is active, not the main one, has a positive id
    /// and is marked loggable, and only while this device may manage others and no load or revoke
    /// is running.
    /// </summary>
    private bool CanLogoutDevice(ProfileConnectedDeviceEntry? device)
    {
        return IsAuthenticated &&
               !IsBusy &&
               !IsProfileDevicesLoading &&
               !IsRevokingOtherDevices &&
               ProfileCanManageOtherDevices &&
               device is not null &&
               device.Id > 0 &&
               !device.IsCurrent &&
               !device.IsMain &&
               device.IsActive &&
               device.CanLogout;
    }

    /// <summary>
    /// Starts the logout without awaiting it. LogoutDeviceAsync catches its own errors and shows
    /// them in the device status.
    /// </summary>
    private void LogoutDevice(ProfileConnectedDeviceEntry? device)
    {
        if (device is null)
        {
            return;
        }

        _ = LogoutDeviceAsync(device);
    }

    /// <summary>
    /// Checks CanLogoutDevice again because state may have changed since the command was enabled.
    /// It shares IsRevokingOtherDevices with the bulk logout, so the two block each other while
    /// running.
    /// </summary>
    private async Task LogoutDeviceAsync(ProfileConnectedDeviceEntry device)
    {
        if (!CanLogoutDevice(device))
        {
            return;
        }

        IsRevokingOtherDevices = true;
        try
        {
            ProfileDevicesStatus = "Logging out selected device...";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _apiClient.RevokeDeviceSessionAsync(device.Id, cts.Token);
            ProfileDevicesStatus = "Device logged out successfully.";
            await EnsureConnectedDevicesLoadedAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            ProfileDevicesStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsRevokingOtherDevices = false;
        }
    }

    /// <summary>
    /// Trims the input, with null treated as empty, and returns the translated message for the
    /// first rule that fails, or null when all pass. For example, "  abc  " trims to three
    /// characters and fails the length rule before any pattern is checked.
    /// </summary>
    private string? GetPasswordIssue(string password)
    {
        var normalized = password?.Trim() ?? string.Empty;
        if (normalized.Length < 8)
        {
            return LocalizationService.Instance.Translate("Password must be at least 8 characters.");
        }

        if (!PasswordHasLetter.IsMatch(normalized))
        {
            return LocalizationService.Instance.Translate("Password must include at least one letter.");
        }

        if (!PasswordHasNumber.IsMatch(normalized))
        {
            return LocalizationService.Instance.Translate("Password must include at least one number.");
        }

        if (!PasswordHasSpecial.IsMatch(normalized))
        {
            return LocalizationService.Instance.Translate("Password must include at least one special character.");
        }

        return null;
    }
}
