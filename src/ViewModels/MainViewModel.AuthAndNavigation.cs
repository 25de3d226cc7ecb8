/*
 * Covers the account and sign-in side of the main view model, plus connection control, navigation
 * and remote settings. Password change and notification actions check local state, call the API
 * with a fixed timeout, and then update bound properties. The sign-in screen moves between login,
 * register, forgot-password and code-verification modes, and two dispatcher timers drive the
 * code-expiry and resend countdowns. Exceptions and server messages go through BuildFriendlyError,
 * SanitizeErrorMessage or BuildAuthError before the user sees them. Runtime settings can switch
 * the support center off, change password-reset availability, or force an update and shutdown, and
 * managed About/policy content is cached for 30 minutes.
 */
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GalteTia.Desktop.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Checks the fields locally in a fixed order: all three filled, then the new password passes
    /// GetPasswordIssue, then new and confirmation match. Only after these does it call the API,
    /// and IsChangingPassword is reset in finally so a failed request does not lock the form.
    /// </summary>
    private async Task SubmitPasswordChangeAsync()
    {
        // Returning while a change is in flight stops a second click from sending a duplicate
        // request.
        if (!IsAuthenticated || IsChangingPassword)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentPassword) ||
            string.IsNullOrWhiteSpace(NewPassword) ||
            string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            StatusMessage = LocalizationService.Instance.Translate("Complete all password fields.");
            return;
        }

        // A non-empty result is a message for the user and is shown exactly as returned.
        var passwordIssue = GetPasswordIssue(NewPassword);
        if (!string.IsNullOrWhiteSpace(passwordIssue))
        {
            StatusMessage = passwordIssue;
            return;
        }

        // Ordinal comparison is case-sensitive, so "Abc" and "abc" count as a mismatch.
        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            StatusMessage = LocalizationService.Instance.Translate("New password and confirmation do not match.");
            return;
        }

        IsChangingPassword = true;
        try
        {
            // The call gets 20 seconds through the token; if it reacts by throwing
            // TaskCanceledException, BuildFriendlyError turns that into the "took longer than
            // expected" text.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _apiClient.ChangePasswordAsync(CurrentPassword, NewPassword, ConfirmPassword, timeout.Token);
            // Fields are cleared only after success, so after an error the user can retry without
            // retyping.
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            StatusMessage = LocalizationService.Instance.Translate("Password updated successfully.");
        }
        catch (Exception ex)
        {
            StatusMessage = BuildFriendlyError(ex);
        }
        finally
        {
            IsChangingPassword = false;
        }
    }

    private async Task MarkAllNotificationsReadAsync()
    {
        // Skipped while a notification load or another busy operation runs, so two requests don't
        // overlap on the same list.
        if (!IsAuthenticated || IsProfileNotificationsLoading || IsBusy)
        {
            return;
        }

        try
        {
            IsProfileNotificationsLoading = true;
            ProfileNotificationsStatus = LocalizationService.Instance.Translate("Marking notifications as read...");

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _apiClient.MarkAllNotificationsReadAsync(timeout.Token);

            // Local items change only after the server call returns without throwing, so on
            // failure the list and unread count keep their previous values.
            foreach (var notification in ProfileNotifications)
            {
                notification.Status = "read";
            }

            ProfileUnreadNotificationsCount = 0;
            ProfileNotificationsStatus = LocalizationService.Instance.Translate("All notifications are marked as read.");
            // The same confirmation goes to the notifications panel and the general status line,
            // while errors below go only to the panel.
            StatusMessage = LocalizationService.Instance.Translate("All notifications are marked as read.");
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
    /// Copies the subscription overview into backing fields without property setters, so the
    /// dependent badge properties are refreshed by the explicit notifications below and by
    /// RaiseProfileStateChanged. Days left is clamped to at least 0 (-3 shows as 0) and max devices
    /// to at least 1 (0 becomes 1).
    /// </summary>
    private void ApplySubscriptionData(ProfileSubscriptionData data)
    {
        ProfilePlanName = data.Overview.PlanName;
        ProfileDaysLeft = Math.Max(0, data.Overview.DaysLeft);
        _profileMaxDevices = Math.Max(1, data.Overview.MaxDevices);
        _profilePlanAccessLevel = data.Overview.PlanAccessLevel;
        _profileHasActiveSubscription = data.Overview.HasActiveSubscription;
        _profileHasCurrentSubscription = data.Overview.HasCurrentSubscription;
        _profileCurrentPlanName = data.Overview.CurrentPlanName;
        _profileCurrentStatus = data.Overview.CurrentStatus;
        _profileCurrentBillingCycle = data.Overview.CurrentBillingCycle;
        _profileCurrentPrice = data.Overview.CurrentPrice;
        _profileCurrentCurrency = data.Overview.CurrentCurrency;
        _profileCurrentExpiresAt = data.Overview.CurrentExpiresAt;
        _profileCurrentDaysLeft = data.Overview.CurrentDaysLeft;
        // Refills the existing collection instead of assigning a new one, so views already bound
        // to ProfilePlans see the change.
        ReplaceCollection(ProfilePlans, data.Plans);
        OnPropertyChanged(nameof(PaymentCenterSelectedPlanText));
        OnPropertyChanged(nameof(HasCurrentSubscription));
        OnPropertyChanged(nameof(PaymentCenterCurrentPlanBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentStatusBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentPriceBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentCycleBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentExpiryBadgeText));
        RaiseProfileStateChanged();
    }

    /// <summary>
    /// Each Clear and Add raises its own collection-changed event; if enumerating source throws
    /// partway, target is left holding only the items added so far.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Puts the auth screen into code-entry mode for a new challenge. The resend cooldown is
    /// stopped first so a previous challenge's countdown does not carry over, the entered code is
    /// cleared, and the mode flags are set last, after the challenge data is in place.
    /// </summary>
    private void BeginVerification(VerificationInfo info)
    {
        StopOtpResendCooldown();
        VerificationChallengeId = info.ChallengeId;
        VerificationEmail = info.Email;
        // A blank server message is replaced by a default prompt.
        VerificationMessage = string.IsNullOrWhiteSpace(info.Message)
            ? "A verification code was sent to your email."
            : info.Message;
        _verificationExpiresAt = info.ExpiresAt;
        VerificationExpiryText = FormatVerificationExpiry(_verificationExpiresAt);
        OtpCode = string.Empty;
        StartVerificationCountdown();

        IsVerificationMode = true;
        IsRegisterMode = false;
        IsForgotPasswordMode = false;
    }

    /// <summary>
    /// Clears all challenge data and stops both timers, but leaves IsRegisterMode untouched;
    /// CancelVerification pairs it with SwitchToLogin to land on the login view.
    /// </summary>
    private void EndVerification()
    {
        IsVerificationMode = false;
        IsForgotPasswordMode = false;
        VerificationChallengeId = string.Empty;
        VerificationEmail = string.Empty;
        VerificationMessage = string.Empty;
        VerificationExpiryText = string.Empty;
        _verificationExpiresAt = default;
        StopVerificationCountdown();
        StopOtpResendCooldown();
        OtpCode = string.Empty;
    }

    /// <summary>
    /// Any earlier timer is stopped first so only one ticks at a time. With no expiry time no timer
    /// starts and the text stays as BeginVerification set it.
    /// </summary>
    private void StartVerificationCountdown()
    {
        StopVerificationCountdown();
        if (_verificationExpiresAt is null)
        {
            return;
        }

        _verificationCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // DispatcherTimer ticks run on the dispatcher thread that created it, so bound properties
        // are set directly here.
        _verificationCountdownTimer.Tick += (_, _) =>
        {
            VerificationExpiryText = FormatVerificationExpiry(_verificationExpiresAt);
            // The text is refreshed before the check, so the last tick writes the expired message
            // and then stops the timer.
            if (_verificationExpiresAt is not null && _verificationExpiresAt <= DateTimeOffset.Now)
            {
                StopVerificationCountdown();
            }
        };
        _verificationCountdownTimer.Start();
    }

    /// <summary>
    /// The null check makes repeated calls harmless, and clearing the field lets the next start
    /// create a fresh timer.
    /// </summary>
    private void StopVerificationCountdown()
    {
        if (_verificationCountdownTimer is null)
        {
            return;
        }

        _verificationCountdownTimer.Stop();
        _verificationCountdownTimer = null;
    }

    /// <summary>
    /// Stores an absolute time when resend becomes allowed instead of decrementing a counter, so
    /// late ticks do not make the countdown drift. For 30 seconds, the available time is now plus
    /// 30 s, and the immediate update shows 30 before the first tick; zero or a negative value just
    /// clears any cooldown.
    /// </summary>
    private void StartOtpResendCooldown(int seconds)
    {
        StopOtpResendCooldown();
        if (seconds <= 0)
        {
            OtpResendSecondsRemaining = 0;
            return;
        }

        _otpResendAvailableAt = DateTimeOffset.Now.AddSeconds(seconds);
        UpdateOtpResendCountdown();
        _otpResendCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _otpResendCountdownTimer.Tick += (_, _) => UpdateOtpResendCountdown();
        _otpResendCountdownTimer.Start();
    }

    /// <summary>
    /// Remaining time is rounded up: 2.1 s left shows 3 and 0.2 s shows 1. At 0 or below,
    /// StopOtpResendCooldown stops the timer and clears the stored time.
    /// </summary>
    private void UpdateOtpResendCountdown()
    {
        if (_otpResendAvailableAt is null)
        {
            OtpResendSecondsRemaining = 0;
            StopOtpResendCooldown();
            return;
        }

        var remaining = _otpResendAvailableAt.Value - DateTimeOffset.Now;
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        if (seconds <= 0)
        {
            OtpResendSecondsRemaining = 0;
            StopOtpResendCooldown();
            return;
        }

        OtpResendSecondsRemaining = seconds;
    }

    /// <summary>
    /// Also resets the available time and the remaining count, so it works as a full reset;
    /// BeginVerification and EndVerification both call it.
    /// </summary>
    private void StopOtpResendCooldown()
    {
        if (_otpResendCountdownTimer is not null)
        {
            _otpResendCountdownTimer.Stop();
            _otpResendCountdownTimer = null;
        }

        _otpResendAvailableAt = null;
        OtpResendSecondsRemaining = 0;
    }

    /// <summary>
    /// Keeps only digit characters and truncates to six, e.g. " 12-34 567" becomes "123456"; null
    /// or whitespace gives an empty string. char.IsDigit accepts any Unicode decimal digit, not
    /// only ASCII 0-9.
    /// </summary>
    private static string SanitizeOtp(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
        return digitsOnly.Length <= 6 ? digitsOnly : digitsOnly[..6];
    }

    /// <summary>
    /// Splits the code into six single-character properties, one per input box. Positions past the
    /// code's length become empty: "123" fills boxes 1-3 and blanks 4-6.
    /// </summary>
    private void UpdateOtpDigits()
    {
        var value = _otpCode ?? string.Empty;
        OtpDigit1 = value.Length > 0 ? value[0].ToString() : string.Empty;
        OtpDigit2 = value.Length > 1 ? value[1].ToString() : string.Empty;
        OtpDigit3 = value.Length > 2 ? value[2].ToString() : string.Empty;
        OtpDigit4 = value.Length > 3 ? value[3].ToString() : string.Empty;
        OtpDigit5 = value.Length > 4 ? value[4].ToString() : string.Empty;
        OtpDigit6 = value.Length > 5 ? value[5].ToString() : string.Empty;
    }

    /// <summary>
    /// Each switch sets all three mode flags, so at most one of register, verification and
    /// forgot-password is on, and all off means login. Password visibility is reset so a revealed
    /// password does not stay visible on the next screen.
    /// </summary>
    private void SwitchToRegister()
    {
        IsRegisterMode = true;
        IsVerificationMode = false;
        IsForgotPasswordMode = false;
        IsRegisterPasswordVisible = false;
        IsRegisterConfirmPasswordVisible = false;
        ResetAuthMessages();
    }

    private void SwitchToLogin()
    {
        IsRegisterMode = false;
        IsVerificationMode = false;
        IsForgotPasswordMode = false;
        IsLoginPasswordVisible = false;
        ResetAuthMessages();
    }

    private void SwitchToForgotPassword()
    {
        IsRegisterMode = false;
        IsVerificationMode = false;
        IsForgotPasswordMode = true;
        IsLoginPasswordVisible = false;
        // The reset email is prefilled from the login email only when empty, so an address the
        // user already typed is kept.
        if (string.IsNullOrWhiteSpace(ForgotPasswordEmail) && !string.IsNullOrWhiteSpace(Email))
        {
            ForgotPasswordEmail = Email.Trim();
        }
        ResetAuthMessages();
    }

    private void CancelVerification()
    {
        EndVerification();
        SwitchToLogin();
    }

    /// <summary>
    /// Also turns off register mode but leaves the verification and forgot-password flags as they
    /// are.
    /// </summary>
    private void ClearRegisterFields()
    {
        RegisterName = string.Empty;
        RegisterEmail = string.Empty;
        RegisterPassword = string.Empty;
        RegisterPasswordConfirm = string.Empty;
        IsRegisterPasswordVisible = false;
        IsRegisterConfirmPasswordVisible = false;
        IsRegisterMode = false;
    }

    private void ResetAuthMessages()
    {
        StatusMessage = string.Empty;
        ForgotPasswordSuccessMessage = string.Empty;
    }

    /// <summary>
    /// Trims and lowercases, then maps "xray" and "vless" to "vless_reality"; other values pass
    /// through lowercased, e.g. " ABC " becomes "abc".
    /// </summary>
    private static string NormalizeProtocol(string protocol)
    {
        var normalized = protocol.Trim().ToLowerInvariant();
        return normalized is "xray" or "vless"
            ? "vless_reality"
            : normalized;
    }

    /// <summary>
    /// Rounds the time left up to whole seconds and shows it as mm:ss: 125.3 s becomes 126, giving
    /// "02:06". Minutes are not capped at 59, so 3600 s shows "60:00", and any time at or past
    /// expiry gives the expired text.
    /// </summary>
    private static string FormatVerificationExpiry(DateTimeOffset? expiresAt)
    {
        if (expiresAt is null)
        {
            return string.Empty;
        }

        // Subtracting DateTimeOffset values compares instants, so the ToLocalTime conversion does
        // not change the result.
        var remaining = expiresAt.Value.ToLocalTime() - DateTimeOffset.Now;
        if (remaining.TotalSeconds > 0)
        {
            var totalSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return $"Code expires in {minutes:00}:{seconds:00}";
        }

        return "Code expired. Request a new code.";
    }

    /// <summary>
    /// Turns an exception into user-facing text. For HttpRequestException the inner message is
    /// inspected when present: a socket error or host-lookup phrase gives the unreachable text,
    /// SSL/TLS/certificate wording gives the secure-connection text, and anything else gives a
    /// generic connection text. Other exceptions go to SanitizeErrorMessage.
    /// </summary>
    private static string BuildFriendlyError(Exception ex)
    {
        if (ex is HttpRequestException networkException)
        {
            var raw = (networkException.InnerException?.Message ?? networkException.Message).ToLowerInvariant();

            // The socket check runs first, so a SocketException whose message mentions TLS is
            // still reported as unreachable.
            if (networkException.InnerException is SocketException ||
                raw.Contains("name or service not known") ||
                raw.Contains("no such host") ||
                raw.Contains("host is unknown"))
            {
                return "We can’t reach GalteTia right now. Please check your connection and try again.";
            }

            if (raw.Contains("ssl") || raw.Contains("tls") || raw.Contains("certificate"))
            {
                return "A secure connection couldn’t be established. Please try again shortly.";
            }

            return "We’re having trouble connecting to GalteTia. Please try again shortly.";
        }

        if (ex is TaskCanceledException)
        {
            return "The request took longer than expected. Please try again.";
        }

        return SanitizeErrorMessage(ex.Message);
    }

    /// <summary>
    /// Filters a server or exception message before display. Known phrases map to fixed friendly
    /// texts; a message containing a URL or any technical keyword yields GenericFallbackMessage;
    /// anything else has its whitespace collapsed and is capped at 220 characters.
    /// </summary>
    private static string SanitizeErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return GenericFallbackMessage;
        }

        // The message is lowercased once, and every keyword below is lowercase, so the Contains
        // checks match regardless of case.
        var raw = message.ToLowerInvariant();

        if (raw.Contains("server address") || raw.Contains("resolve the server") || raw.Contains("host is unknown"))
        {
            return "We can’t reach GalteTia right now. Please check your connection and try again.";
        }

        if (raw.Contains("invalid credentials") ||
            raw.Contains("unauthorized") ||
            raw.Contains("incorrect password"))
        {
            return "The email or password is incorrect. Please try again.";
        }

        if (raw.Contains("email has already been taken") || raw.Contains("email already exists"))
        {
            return "This email is already registered. Please sign in or reset your password.";
        }

        // Both words must appear somewhere in the message, in any order.
        if (raw.Contains("password reset") && raw.Contains("unavailable"))
        {
            return "Password reset is temporarily unavailable. Please try again later.";
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(message, @"https?://\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return GenericFallbackMessage;
        }

        // Entries are plain substrings, so broad ones match ordinary wording as well. For example,
        // "update " matches "please update your app", which then falls back to the generic text.
        var technicalSignals = new[]
        {
            "sqlstate",
            "queryexception",
            "pdoexception",
            "stack trace",
            "database error",
            "syntax error",
            "namespace declaration",
            "declare statement",
            "fatal error",
            "parse error",
            "select ",
            "insert ",
            "update ",
            "delete ",
            "from `",
            "from \"",
            "schema",
            "endpoint",
            "base url",
            "api url",
            "api_base_url",
            "api key",
            "secret key",
            "publishable key",
            "client secret",
            "webhook secret",
            "stripe",
            "paypal",
            "sk_live",
            "sk_test",
            "pk_live",
            "pk_test",
            "client_secret",
            "authorization",
            "bearer ",
            ".php:",
            ".cs:",
            "trace:",
            "exception",
            "connection refused",
            "access denied for user"
        };

        foreach (var signal in technicalSignals)
        {
            if (raw.Contains(signal))
            {
                return GenericFallbackMessage;
            }
        }

        // Collapses every run of whitespace, including newlines, into one space: "Too
        // many\nrequests" becomes "Too many requests".
        var compact = System.Text.RegularExpressions.Regex.Replace(message, @"\s+", " ").Trim();
        if (compact.Length > 220)
        {
            // 217 characters plus "..." keeps the result at exactly 220.
            compact = compact.Substring(0, 217) + "...";
        }

        return compact == string.Empty ? GenericFallbackMessage : compact;
    }

    /// <summary>
    /// Used where the caller has its own fallback text. Network errors, timeouts and any message
    /// that sanitizes to GenericFallbackMessage all return fallbackMessage, so only the specific
    /// friendly texts or short plain server messages get through.
    /// </summary>
    private static string BuildAuthError(Exception ex, string fallbackMessage)
    {
        if (ex is HttpRequestException or TaskCanceledException)
        {
            return fallbackMessage;
        }

        var sanitized = SanitizeErrorMessage(ex.Message);
        if (string.Equals(sanitized, GenericFallbackMessage, StringComparison.Ordinal))
        {
            return fallbackMessage;
        }

        return sanitized;
    }

    /// <summary>
    /// One button with three meanings. While a connection is in progress it offers to cancel, when
    /// connected it offers to disconnect, and otherwise it connects. The in-progress check comes
    /// first, so clicking during a pending connect never starts a second one.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (_isConnectionTransition && !IsConnected)
        {
            var cancelDecision = MessageBox.Show(
                "Connection is still in progress. Do you want to cancel it?",
                "Cancel Connection",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (cancelDecision == MessageBoxResult.Yes)
            {
                await CancelPendingConnectionAsync();
            }

            return;
        }

        if (IsConnected)
        {
            var decision = MessageBox.Show(
                "Do you want to disconnect VPN now?",
                "Disconnect VPN",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (decision == MessageBoxResult.Yes)
            {
                await DisconnectAsync();
            }

            return;
        }

        await ConnectAsync();
    }

    /// <summary>
    /// Signals the pending connect's token first so it can observe the cancel, then stops the
    /// timers and asks the engine to disconnect and drop the kill switch. An exception skips the
    /// remaining steps, but finally still resets state to disconnected and idle.
    /// </summary>
    private async Task CancelPendingConnectionAsync()
    {
        _connectCts?.Cancel();
        try
        {
            StopHeartbeat();
            StopMonitor();
            StopPingTimer();
            StopTrafficTimer();
            StopUiTimer();
            // One token covers both engine calls together: if disconnecting takes 7 s, disabling
            // the kill switch has about 1 s left.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _vpnEngine.DisconnectAsync(timeout.Token);
            await _vpnEngine.DisableKillSwitchAsync(timeout.Token);
            await SafeDisconnectOnFailure();
        }
        catch
        {
            // Best effort cancel.
        }
        finally
        {
            // Runs whatever happened above, clearing the transition and busy flags so the toggle
            // does not stay stuck on the cancel prompt.
            IsConnected = false;
            ResetMetrics();
            StatusMessage = "Connection canceled.";
            _isConnectionTransition = false;
            IsBusy = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Raises change notifications for the computed profile and payment-center properties whose
    /// inputs are kept in private fields, and re-evaluates the cancel-subscription commands. A new
    /// computed property of this kind needs its own line here to refresh in the view.
    /// </summary>
    private void RaiseProfileStateChanged()
    {
        OnPropertyChanged(nameof(ProfileDisplayName));
        OnPropertyChanged(nameof(ProfileEmail));
        OnPropertyChanged(nameof(ProfileInitial));
        OnPropertyChanged(nameof(ProfilePlanName));
        OnPropertyChanged(nameof(ProfileDaysLeft));
        OnPropertyChanged(nameof(ProfileDevicesSummary));
        OnPropertyChanged(nameof(ProfileDevicesPercent));
        OnPropertyChanged(nameof(ProfileTotalRegisteredText));
        OnPropertyChanged(nameof(ProfileAllowedDevicesText));
        OnPropertyChanged(nameof(ProfileDevicesConnectedBadgeText));
        OnPropertyChanged(nameof(ProfileSavedDevicesBadgeText));
        OnPropertyChanged(nameof(ProfileCanManageOtherDevices));
        OnPropertyChanged(nameof(ProfileDeviceAccessDescription));
        OnPropertyChanged(nameof(HasOtherActiveDevices));
        OnPropertyChanged(nameof(HasCurrentSubscription));
        OnPropertyChanged(nameof(PaymentCenterCurrentPlanBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentStatusBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentPriceBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentCycleBadgeText));
        OnPropertyChanged(nameof(PaymentCenterCurrentExpiryBadgeText));
        OnPropertyChanged(nameof(IsProfilePremium));
        OnPropertyChanged(nameof(ShowCancelSubscription));
        OnPropertyChanged(nameof(ProfileCancelSubscriptionNoticeText));
        OnPropertyChanged(nameof(ProfileTierBadgeText));
        OnPropertyChanged(nameof(ProfileAccountTypeText));
        OnPropertyChanged(nameof(IsProfileSubscriptionExpiringSoon));
        OnPropertyChanged(nameof(ProfileSubscriptionExpiryWarningText));
        OpenCancelSubscriptionCommand.RaiseCanExecuteChanged();
        ConfirmCancelSubscriptionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Hours come from TotalHours, so sessions longer than a day keep counting instead of wrapping:
    /// 26 h 5 min 9 s shows "26:05:09". Without a stopwatch the text resets to zeros.
    /// </summary>
    private void UpdateConnectionDuration()
    {
        if (_sessionStopwatch is null)
        {
            ConnectionDurationText = "00:00:00";
            return;
        }

        var elapsed = _sessionStopwatch.Elapsed;
        ConnectionDurationText = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Rate is the byte delta divided by seconds since the last sample. For example, BytesIn going
    /// from 1,000,000 to 1,512,000 over 2 s gives 256,000 B/s, shown as "250.0 KB/s". The first
    /// call only stores a baseline, and a counter that goes down clamps to 0.
    /// </summary>
    private void UpdateRates(TrafficSnapshot traffic)
    {
        var now = DateTimeOffset.UtcNow;
        if (_lastTrafficSampleAt is not null)
        {
            var seconds = (now - _lastTrafficSampleAt.Value).TotalSeconds;
            // If no time has elapsed the texts keep their old values, but the baseline below is
            // still replaced.
            if (seconds > 0)
            {
                var deltaIn = Math.Max(0, traffic.BytesIn - _lastTrafficSample.BytesIn);
                var deltaOut = Math.Max(0, traffic.BytesOut - _lastTrafficSample.BytesOut);
                DownloadRateText = FormatRate(deltaIn / seconds);
                UploadRateText = FormatRate(deltaOut / seconds);
            }
        }

        _lastTrafficSample = traffic;
        _lastTrafficSampleAt = now;
    }

    /// <summary>
    /// Units step at 1024: 500 gives "500 B/s", 1536 gives "1.5 KB/s", and 3,145,728 gives "3.00
    /// MB/s". Zero or negative gives "0 KB/s", and the decimal separator follows the current
    /// culture.
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0)
        {
            return "0 KB/s";
        }

        if (bytesPerSecond < 1024)
        {
            return $"{bytesPerSecond:0} B/s";
        }

        var kb = bytesPerSecond / 1024d;
        if (kb < 1024)
        {
            return $"{kb:0.0} KB/s";
        }

        var mb = kb / 1024d;
        return $"{mb:0.00} MB/s";
    }

    /// <summary>
    /// Falls back to a globe emoji when the server has no flag, and to the host when the IP address
    /// is blank.
    /// </summary>
    private void UpdateConnectedServer(ServerModel server)
    {
        var countryName = NormalizeHomeCountryName(server);
        var flag = string.IsNullOrWhiteSpace(server.FlagEmoji) ? "🌐" : server.FlagEmoji;
        ConnectedCountryText = $"{flag} {countryName}";
        ConnectedServerIpText = !string.IsNullOrWhiteSpace(server.IpAddress)
            ? server.IpAddress
            : server.Host;
    }

    /// <summary>
    /// Takes the first non-blank of CountryDisplayName, CountryName and Name, and cleans it with
    /// the country code. If that comes back blank it retries with CountryDisplayName alone, and
    /// "Fastest Server" is the last fallback.
    /// </summary>
    private static string NormalizeHomeCountryName(ServerModel server)
    {
        var raw = !string.IsNullOrWhiteSpace(server.CountryDisplayName)
            ? server.CountryDisplayName
            : !string.IsNullOrWhiteSpace(server.CountryName)
                ? server.CountryName
                : server.Name;

        var cleaned = CountryFlagConverter.CleanCountryName(raw, server.CountryCode);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = CountryFlagConverter.CleanCountryName(server.CountryDisplayName, server.CountryCode);
        }

        return string.IsNullOrWhiteSpace(cleaned) ? "Fastest Server" : cleaned;
    }

    private static string ResolveHomeServerName(ServerModel server)
    {
        return NormalizeHomeCountryName(server);
    }

    /// <summary>
    /// Page keys are plain strings, so a mistyped key is not caught at compile time.
    /// </summary>
    private void OpenServerList()
    {
        SetCurrentPage("servers");
    }

    private void CloseServerList()
    {
        SetCurrentPage("home");
    }

    private void OpenLanguageSettings()
    {
        SetCurrentPage("settings-language");
    }

    /// <summary>
    /// Null-guarded command entry that starts the download without awaiting it. All of the async
    /// work sits inside a try/catch, so failures appear in ProfilePaymentsStatus instead of on the
    /// discarded task.
    /// </summary>
    private void DownloadPaymentInvoice(ProfilePaymentEntry? payment)
    {
        if (payment is null)
        {
            return;
        }

        _ = DownloadPaymentInvoiceAsync(payment);
    }

    private async Task DownloadPaymentInvoiceAsync(ProfilePaymentEntry payment)
    {
        try
        {
            // The URL stored on the payment wins. The API is asked only when that is blank and the
            // payment has a Uuid, and a blank result from either source gives the not-available
            // message.
            var invoiceUrl = payment.InvoiceDownloadUrl?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(invoiceUrl) && !string.IsNullOrWhiteSpace(payment.Uuid))
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                invoiceUrl = (await _apiClient.GetPaymentInvoiceDownloadUrlAsync(payment.Uuid, timeout.Token))?.Trim() ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(invoiceUrl))
            {
                ProfilePaymentsStatus = LocalizationService.Instance.Translate("Invoice URL is not available for this payment yet.");
                return;
            }

            LaunchExternalUrl(invoiceUrl);
            ProfilePaymentsStatus = LocalizationService.Instance.Translate("Invoice download link opened in your browser.");
        }
        catch (Exception ex)
        {
            ProfilePaymentsStatus = BuildFriendlyError(ex);
        }
    }

    private void OpenSupportCenter()
    {
        if (!EnsureSupportCenterAvailable())
        {
            return;
        }

        // The ticket list loads in the background after navigation; false leaves any already
        // loaded list in place instead of forcing a reload.
        SetCurrentPage("settings-support");
        _ = EnsureSupportTicketsLoadedAsync(false);
    }

    private void OpenCreateSupportTicket()
    {
        if (!EnsureSupportCenterAvailable())
        {
            return;
        }

        SetCurrentPage("settings-support-create");
    }

    private void OpenSupportTicket(SupportTicket? ticket)
    {
        if (!EnsureSupportCenterAvailable())
        {
            return;
        }

        SelectedSupportTicket = ticket;
        // A fresh empty collection replaces the previous ticket's messages before navigating, so
        // old messages are not shown while the new ones load.
        SelectedTicketMessages = new ObservableCollection<SupportMessage>();
        SetCurrentPage("settings-support-view");
        _ = LoadSupportTicketMessagesAsync(ticket.Id);
    }

    /// <summary>
    /// Returns true only when the support center is visible and not in maintenance. Each failing
    /// check shows its own modal box, and the hidden check wins when both apply.
    /// </summary>
    private bool EnsureSupportCenterAvailable()
    {
        if (!IsSupportCenterVisible)
        {
            MessageBox.Show(
                LocalizationService.Instance.Translate("Support center is currently unavailable."),
                LocalizationService.Instance.Translate("Support Center"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (IsSupportCenterMaintenanceMode)
        {
            MessageBox.Show(
                ResolveSupportMaintenanceMessage(),
                LocalizationService.Instance.Translate("Support Center"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A custom maintenance message is shown as written. A blank message, or one equal to the
    /// default text, uses the translated default, so only the default follows the chosen language.
    /// </summary>
    private string ResolveSupportMaintenanceMessage()
    {
        var message = SupportCenterMaintenanceMessage?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message) ||
            string.Equals(message, SupportMaintenanceDefaultMessage, StringComparison.Ordinal))
        {
            return LocalizationService.Instance.Translate(SupportMaintenanceDefaultMessage);
        }

        return message;
    }

    private void OpenConnectedDevices()
    {
        SetCurrentPage("profile-devices");
        _ = EnsureConnectedDevicesLoadedAsync(false);
    }

    private void OpenFeedback()
    {
        SetCurrentPage("settings-feedback");
        // The default subject is set only when empty, so a draft subject survives leaving and
        // reopening the page.
        if (string.IsNullOrWhiteSpace(FeedbackSubject))
        {
            FeedbackSubject = "App feedback";
        }
    }

    private void OpenAboutGalteTia()
    {
        SetCurrentPage("settings-about");
        _ = EnsureManagedContentLoadedAsync();
    }

    private void OpenPrivacyPolicy()
    {
        SetCurrentPage("settings-privacy");
        _ = EnsureManagedContentLoadedAsync();
    }

    private void OpenConfidentialityPolicy()
    {
        SetCurrentPage("settings-confidentiality");
        _ = EnsureManagedContentLoadedAsync();
    }

    /// <summary>
    /// Fetches settings for "windows" with a 15-second timeout. The password-reset flag changes
    /// only when the server sent a value, and turning it off while the reset form is open returns
    /// to login. Support-center flags are always overwritten, and the release policy runs last
    /// because it may shut the app down; any exception keeps the current values.
    /// </summary>
    private async Task LoadAuthRuntimeSettingsAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var settings = await _apiClient.GetDesktopRuntimeSettingsAsync("windows", timeout.Token);
            if (settings.PasswordResetEnabled is { } value)
            {
                IsPasswordResetEnabled = value;
                if (!IsPasswordResetEnabled && IsForgotPasswordMode)
                {
                    SwitchToLogin();
                }
            }

            IsSupportCenterVisible = settings.SupportCenterVisible;
            IsSupportCenterMaintenanceMode = settings.SupportCenterMaintenanceMode;
            SupportCenterMaintenanceMessage = settings.SupportCenterMaintenanceMessage ?? string.Empty;
            ApplyDesktopReleasePolicy(settings.Release);
        }
        catch
        {
            // Keep default auth UI when remote settings are unavailable.
        }
    }

    private void ApplyDesktopReleasePolicy(DesktopReleaseInfo? release)
    {
        if (release is null || !release.IsActive)
        {
            return;
        }

        var currentVersion = GetCurrentAppVersion();
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            return;
        }

        var belowMinimum = IsVersionLower(currentVersion, release.MinimumVersion);
        var belowLatest = IsVersionLower(currentVersion, release.LatestVersion);
        var downloadUrl = (release.DownloadUrl ?? string.Empty).Trim();

        if (belowMinimum && release.ForceUpdate && downloadUrl.Length > 0)
        {
            MessageBox.Show(
                LocalizationService.Instance.Translate("A critical update is required to continue using GalteTia. You will be redirected to download the latest version."),
                LocalizationService.Instance.Translate("Update Required"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            LaunchExternalUrl(downloadUrl);
            // The download page opens before shutdown starts, and the return keeps the optional
            // prompt below from also appearing.
            Application.Current.Shutdown();
            return;
        }

        if (belowLatest && downloadUrl.Length > 0)
        {
            var decision = MessageBox.Show(
                LocalizationService.Instance.Translate("A new GalteTia update is available. Would you like to download it now?"),
                LocalizationService.Instance.Translate("Update Available"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (decision == MessageBoxResult.Yes)
            {
                LaunchExternalUrl(downloadUrl);
            }
        }
    }

    private static string GetCurrentAppVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
               ?? string.Empty;
    }

    private static bool IsVersionLower(string current, string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        var normalizedCurrent = NormalizeVersion(current);
        var normalizedTarget = NormalizeVersion(target);
        if (!Version.TryParse(normalizedCurrent, out var currentVersion))
        {
            return false;
        }

        if (!Version.TryParse(normalizedTarget, out var targetVersion))
        {
            return false;
        }

        return currentVersion < targetVersion;
    }

    /// <summary>
    /// Cuts off a prerelease or build suffix: "1.4.0-beta+5" becomes "1.4.0". A suffix marker at
    /// index 0 is left in place, and a leading "v" is not removed, so such strings then fail to
    /// parse.
    /// </summary>
    private static string NormalizeVersion(string raw)
    {
        var value = (raw ?? string.Empty).Trim();
        var suffixIndex = value.IndexOfAny(new[] { '-', '+' });
        if (suffixIndex > 0)
        {
            value = value.Substring(0, suffixIndex);
        }

        return value;
    }

    /// <summary>
    /// Signed-out users get the default content without a request. Otherwise a load from the last
    /// 30 minutes is reused unless forceRefresh is set, and a load already running is not repeated.
    /// The timestamp is set only after success, so a failed load is retried on the next open; a
    /// language change inside the window is not refetched without forceRefresh.
    /// </summary>
    private async Task EnsureManagedContentLoadedAsync(bool forceRefresh = false)
    {
        if (!IsAuthenticated)
        {
            ApplyManagedContent(ManagedAppContent.Default);
            return;
        }

        if (!forceRefresh && _managedContentLoadedAt is not null && DateTimeOffset.UtcNow - _managedContentLoadedAt.Value < TimeSpan.FromMinutes(30))
        {
            return;
        }

        if (IsManagedContentLoading)
        {
            return;
        }

        IsManagedContentLoading = true;
        ManagedContentStatus = string.Empty;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var language = ResolveManagedContentLanguage();
            var content = await _apiClient.GetManagedAppContentAsync(language, timeout.Token);
            ApplyManagedContent(content);
            _managedContentLoadedAt = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            ManagedContentStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsManagedContentLoading = false;
        }
    }

    private void ApplyManagedContent(ManagedAppContent content)
    {
        AboutDescription = content.Description;
        AboutLogoUrl = content.LogoUrl;
        PrivacyPolicyTitle = content.PrivacyTitle;
        PrivacyPolicyBody = content.PrivacyBody;
        ConfidentialityPolicyTitle = content.ConfidentialityTitle;
        ConfidentialityPolicyBody = content.ConfidentialityBody;

        // Social links are refilled in the existing collection so bindings to AboutSocialLinks
        // keep working.
        AboutSocialLinks.Clear();
        foreach (var socialLink in content.SocialLinks)
        {
            AboutSocialLinks.Add(socialLink);
        }
    }

    /// <summary>
    /// Sends the trimmed, lowercased language code, e.g. " PT-BR " becomes "pt-br", and "en" when
    /// none is selected.
    /// </summary>
    private string ResolveManagedContentLanguage()
    {
        var language = SelectedLanguageCode?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(language))
        {
            return "en";
        }

        return language.ToLowerInvariant();
    }
}
