/*
 * Runs the main window's sign-in flow (login, registration, email code verification, password
 * reset), loads the server catalog, and carries out the VPN connect sequence with its background
 * timers. The constructor builds every command once. Most of their can-execute checks depend on
 * IsBusy, IsAuthenticated or a per-feature loading flag. A successful sign-in always follows the
 * same order: store the session, give its token to ApiClient, set IsAuthenticated, then await the
 * servers, payment methods and profile summary one after another. Connecting asks the API to start
 * a session, fetches the server config, starts the engine, checks tunnel health and optionally
 * turns on the kill switch before any timers start. A failed connect stops the engine and reports
 * the session's end to the API through SafeDisconnectOnFailure.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Every command is a get-only property assigned in the constructor, so bindings made once
        /// stay valid. Enabled state changes only when the predicate is re-evaluated after
        /// RaiseCanExecuteChanged or RaiseCommandStates.
        /// </summary>
        public AsyncRelayCommand ApplyCouponCommand { get; }
        public RelayCommand<int> CheckCouponCommand { get; }
        public RelayCommand OpenPaymentHistoryCommand { get; }
        public RelayCommand OpenConnectedDevicesCommand { get; }
        public RelayCommand<ProfilePaymentEntry> DownloadPaymentInvoiceCommand { get; }
        public RelayCommand<string> SelectProfilePaymentMethodCommand { get; }
        public AsyncRelayCommand ContinuePaymentCenterCommand { get; }
        public RelayCommand OpenNotificationsCommand { get; }
        public RelayCommand OpenAnnouncementsCommand { get; }
        public RelayCommand ChangePasswordCommand { get; }
        public AsyncRelayCommand SubmitPasswordChangeCommand { get; }
        public AsyncRelayCommand RefreshSubscriptionCommand { get; }
        public AsyncRelayCommand ConfirmCancelSubscriptionCommand { get; }
        public AsyncRelayCommand RefreshPaymentsCommand { get; }
        public AsyncRelayCommand RefreshNotificationsCommand { get; }
        public AsyncRelayCommand RefreshAnnouncementsCommand { get; }
        public AsyncRelayCommand RefreshConnectedDevicesCommand { get; }
        public AsyncRelayCommand LogoutOtherDevicesCommand { get; }
        public RelayCommand<ProfileConnectedDeviceEntry> LogoutDeviceCommand { get; }
        public AsyncRelayCommand LogoutCommand { get; }
        public AsyncRelayCommand MarkAllNotificationsReadCommand { get; }
        public AsyncRelayCommand RunSpeedTestCommand { get; }
        public RelayCommand OpenLanguageSettingsCommand { get; }
        public RelayCommand<string> SelectLanguageCommand { get; }
        public RelayCommand OpenSplitTunnelingSettingsCommand { get; }
        public RelayCommand OpenSupportCenterCommand { get; }
        public RelayCommand OpenCreateSupportTicketCommand { get; }
        public RelayCommand<SupportTicket> OpenSupportTicketCommand { get; }
        public RelayCommand OpenFeedbackCommand { get; }
        public RelayCommand OpenAboutGalteTiaCommand { get; }
        public RelayCommand OpenPrivacyPolicyCommand { get; }
        public RelayCommand OpenConfidentialityPolicyCommand { get; }
        public AsyncRelayCommand RefreshSupportTicketsCommand { get; }
        public AsyncRelayCommand SubmitSupportTicketCommand { get; }
        public RelayCommand PickSupportAttachmentCommand { get; }
        public RelayCommand RemoveSupportAttachmentCommand { get; }
        public AsyncRelayCommand SubmitReplyCommand { get; }
        public AsyncRelayCommand CloseSupportTicketCommand { get; }
        public RelayCommand PickReplyAttachmentCommand { get; }
        public RelayCommand RemoveReplyAttachmentCommand { get; }
        public AsyncRelayCommand SubmitFeedbackCommand { get; }
        public RelayCommand PickFeedbackAttachmentCommand { get; }
        public RelayCommand RemoveFeedbackAttachmentCommand { get; }
        public RelayCommand<string> OpenExternalLinkCommand { get; }
        public AsyncRelayCommand LoginCommand { get; }
        public AsyncRelayCommand RegisterCommand { get; }
        public AsyncRelayCommand VerifyOtpCommand { get; }
        public AsyncRelayCommand ResendOtpCommand { get; }
        public AsyncRelayCommand SendPasswordResetCommand { get; }
        public AsyncRelayCommand RefreshServersCommand { get; }
        public AsyncRelayCommand ConnectCommand { get; }
        public AsyncRelayCommand DisconnectCommand { get; }
        public RelayCommand ToggleConnectionCommand { get; }
        public RelayCommand OpenCancelSubscriptionCommand { get; }
        public RelayCommand SwitchToRegisterCommand { get; }
        public RelayCommand SwitchToLoginCommand { get; }
        public RelayCommand SwitchToForgotPasswordCommand { get; }
        public RelayCommand CancelVerificationCommand { get; }
        public RelayCommand OpenServerListCommand { get; }
        public RelayCommand CloseServerListCommand { get; }
        public RelayCommand<ServerModel> SelectServerCommand { get; }
        public RelayCommand OpenPaymentCenterCommand { get; }
        public RelayCommand<int> StartSubscriptionCheckoutCommand { get; }
        public RelayCommand<string> NavigateCommand { get; }

        /// <summary>
        /// notificationService may be null; ConnectAsync checks for null before showing a popup.
        /// The collection views and filters are set up before the commands, and the language,
        /// payment methods and auth settings are initialized last.
        /// </summary>
        public MainViewModel(ApiClient apiClient, VpnEngineService vpnEngine, DesktopNotificationService? notificationService)
        {
            _apiClient = apiClient;
            _vpnEngine = vpnEngine;
            _notificationService = notificationService;

            // GetDefaultView returns the shared default view of Servers, so FilterServer applies
            // to every binding that reads Servers through that default view, not just one control.
            _serversView = System.Windows.Data.CollectionViewSource.GetDefaultView(Servers);
            _serversView.Filter = FilterServer;
            // SupportTickets gets the same treatment: its default view is exposed and filtered by
            // FilterSupportTicket.
            SupportTicketsView = System.Windows.Data.CollectionViewSource.GetDefaultView(SupportTickets);
            SupportTicketsView.Filter = FilterSupportTicket;

            // The handlers behind these predicates also check IsBusy themselves, because a command
            // can still be invoked between a state change and the next can-execute query.
            LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
            RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => !IsBusy);
            VerifyOtpCommand = new AsyncRelayCommand(VerifyOtpAsync, () => !IsBusy && IsVerificationMode);
            // CanResendOtp combines verification mode, IsBusy and the cooldown, so this one
            // predicate covers all three conditions.
            ResendOtpCommand = new AsyncRelayCommand(ResendOtpAsync, () => CanResendOtp);
            SendPasswordResetCommand = new AsyncRelayCommand(SendPasswordResetAsync, () => !IsBusy && IsPasswordResetEnabled);
            // The lambda calls LoadServersAsync with ignoreBusy left false, so a manual refresh
            // claims and releases IsBusy on its own.
            RefreshServersCommand = new AsyncRelayCommand(() => LoadServersAsync(), () => IsAuthenticated && !IsBusy);
            ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => IsAuthenticated && !IsBusy && !IsConnected);
            // Disconnect stays enabled while _isConnectionTransition is set, so an in-flight
            // connect can be stopped before IsConnected becomes true.
            DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => IsConnected || _isConnectionTransition);
            // A plain command, so a second press while connecting reaches the cancel prompt.
            ToggleConnectionCommand = new RelayCommand(() => _ = ToggleConnectionAsync(), () => IsAuthenticated && (!IsBusy || _isConnectionTransition));
            // The cancel-subscription page is reachable only while ShowCancelSubscription holds.
            OpenCancelSubscriptionCommand = new RelayCommand(() => SetCurrentPage("profile-cancel-subscription"), () => ShowCancelSubscription);
            SwitchToRegisterCommand = new RelayCommand(SwitchToRegister);
            SwitchToLoginCommand = new RelayCommand(SwitchToLogin);
            SwitchToForgotPasswordCommand = new RelayCommand(SwitchToForgotPassword, () => IsPasswordResetEnabled);
            CancelVerificationCommand = new RelayCommand(CancelVerification);
            OpenServerListCommand = new RelayCommand(OpenServerList);
            CloseServerListCommand = new RelayCommand(CloseServerList);
            SelectServerCommand = new RelayCommand<ServerModel>(SelectServer);
            OpenPaymentCenterCommand = new RelayCommand(OpenPaymentCenter);
            StartSubscriptionCheckoutCommand = new RelayCommand<int>(StartSubscriptionCheckout);
            // A null page parameter becomes an empty string before it reaches SetCurrentPage.
            NavigateCommand = new RelayCommand<string>(page => SetCurrentPage(page ?? string.Empty));

            ApplyCouponCommand = new AsyncRelayCommand(ApplyCouponAsync, () => IsAuthenticated && !IsCouponChecking);
            // The coupon check task is discarded, so the command returns at once and nothing here
            // awaits or observes its result.
            CheckCouponCommand = new RelayCommand<int>(planId => _ = ValidateCouponAsync(planId), _ => IsAuthenticated && !IsCouponChecking);
            OpenPaymentHistoryCommand = new RelayCommand(() => SetCurrentPage("profile-payments"));
            OpenConnectedDevicesCommand = new RelayCommand(OpenConnectedDevices);
            DownloadPaymentInvoiceCommand = new RelayCommand<ProfilePaymentEntry>(DownloadPaymentInvoice);
            SelectProfilePaymentMethodCommand = new RelayCommand<string>(SelectProfilePaymentMethod);
            ContinuePaymentCenterCommand = new AsyncRelayCommand(ContinuePaymentCenterAsync, () => IsAuthenticated && !IsProfilePaymentCheckoutLaunching);
            OpenNotificationsCommand = new RelayCommand(() => SetCurrentPage("profile-notifications"));
            OpenAnnouncementsCommand = new RelayCommand(() => SetCurrentPage("profile-announcements"));
            ChangePasswordCommand = new RelayCommand(() => SetCurrentPage("profile-security"));
            SubmitPasswordChangeCommand = new AsyncRelayCommand(SubmitPasswordChangeAsync, () => IsAuthenticated && !IsChangingPassword);
            // The refresh commands pass true to force a reload, whereas ConnectAsync's premium
            // redirect passes false to the same subscription loader.
            RefreshSubscriptionCommand = new AsyncRelayCommand(() => EnsureSubscriptionPageDataLoadedAsync(true), () => IsAuthenticated && !IsProfileSubscriptionLoading);
            ConfirmCancelSubscriptionCommand = new AsyncRelayCommand(ConfirmCancelSubscriptionAsync, () => ShowCancelSubscription && !IsSubscriptionCancellationInProgress);
            RefreshPaymentsCommand = new AsyncRelayCommand(() => EnsurePaymentsLoadedAsync(true), () => IsAuthenticated && !IsProfilePaymentsLoading);
            RefreshNotificationsCommand = new AsyncRelayCommand(() => EnsureNotificationsLoadedAsync(true), () => IsAuthenticated && !IsProfileNotificationsLoading);
            RefreshAnnouncementsCommand = new AsyncRelayCommand(() => EnsureAnnouncementsLoadedAsync(true), () => IsAuthenticated && !IsProfileAnnouncementsLoading);
            RefreshConnectedDevicesCommand = new AsyncRelayCommand(() => EnsureConnectedDevicesLoadedAsync(true), () => IsAuthenticated && !IsProfileDevicesLoading);
            LogoutOtherDevicesCommand = new AsyncRelayCommand(LogoutOtherDevicesAsync, () => IsAuthenticated && ProfileCanManageOtherDevices && !IsRevokingOtherDevices);
            // Per-device logout uses CanLogoutDevice as its predicate, so each row's button is
            // enabled on its own terms.
            LogoutDeviceCommand = new RelayCommand<ProfileConnectedDeviceEntry>(LogoutDevice, CanLogoutDevice);
            LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => IsAuthenticated && !IsBusy);
            MarkAllNotificationsReadCommand = new AsyncRelayCommand(MarkAllNotificationsReadAsync, () => IsAuthenticated && !IsProfileNotificationsLoading && !IsBusy);
            RunSpeedTestCommand = new AsyncRelayCommand(RunSpeedTestAsync, () => IsAuthenticated && !IsSpeedTestRunning);
            OpenLanguageSettingsCommand = new RelayCommand(OpenLanguageSettings);
            SelectLanguageCommand = new RelayCommand<string>(SelectLanguage);
            OpenSplitTunnelingSettingsCommand = new RelayCommand(OpenSplitTunnelingSettings);
            OpenSupportCenterCommand = new RelayCommand(OpenSupportCenter);
            OpenCreateSupportTicketCommand = new RelayCommand(OpenCreateSupportTicket);
            // A null ticket parameter keeps the open-ticket command disabled.
            OpenSupportTicketCommand = new RelayCommand<SupportTicket>(OpenSupportTicket, ticket => ticket is not null);
            OpenFeedbackCommand = new RelayCommand(OpenFeedback);
            OpenAboutGalteTiaCommand = new RelayCommand(OpenAboutGalteTia);
            OpenPrivacyPolicyCommand = new RelayCommand(OpenPrivacyPolicy);
            OpenConfidentialityPolicyCommand = new RelayCommand(OpenConfidentialityPolicy);
            RefreshSupportTicketsCommand = new AsyncRelayCommand(() => EnsureSupportTicketsLoadedAsync(true), () => IsAuthenticated && !IsSupportTicketsLoading);
            SubmitSupportTicketCommand = new AsyncRelayCommand(SubmitSupportTicketAsync, () => IsAuthenticated && !IsSubmittingSupportTicket);
            PickSupportAttachmentCommand = new RelayCommand(PickSupportAttachment);
            RemoveSupportAttachmentCommand = new RelayCommand(ClearSupportAttachment);
            SubmitReplyCommand = new AsyncRelayCommand(SubmitReplyAsync, () => IsAuthenticated && !IsSubmittingReply);
            CloseSupportTicketCommand = new AsyncRelayCommand(CloseSupportTicketAsync, () => IsAuthenticated && CanCloseSelectedSupportTicket && !IsClosingSupportTicket);
            PickReplyAttachmentCommand = new RelayCommand(PickReplyAttachment);
            RemoveReplyAttachmentCommand = new RelayCommand(ClearReplyAttachment);
            SubmitFeedbackCommand = new AsyncRelayCommand(SubmitFeedbackAsync, () => IsAuthenticated && !IsSubmittingFeedback);
            PickFeedbackAttachmentCommand = new RelayCommand(PickFeedbackAttachment);
            RemoveFeedbackAttachmentCommand = new RelayCommand(ClearFeedbackAttachment);
            // A null link is passed on as an empty string.
            OpenExternalLinkCommand = new RelayCommand<string>(url => OpenExternalLink(url ?? string.Empty));

            // The language is applied without posting a status message, so startup shows no status
            // text. The auth settings load is fire-and-forget, so the constructor returns before
            // it finishes.
            ApplyLanguage("EN", updateStatusMessage: false);
            InitializeProfilePaymentMethods();
            _ = LoadAuthRuntimeSettingsAsync();
        }

        /// <summary>
        /// IsLoginMode is derived from this flag, so it is re-raised only when SetField reports a
        /// change.
        /// </summary>
        public bool IsRegisterMode
        {
            get => _isRegisterMode;
            private set
            {
                if (SetField(ref _isRegisterMode, value)) OnPropertyChanged(nameof(IsLoginMode));
            }
        }

        /// <summary>
        /// IsLoginMode, the resend availability and the resend button text all depend on
        /// verification mode. The resend command is re-queried so its button updates as soon as the
        /// mode flips.
        /// </summary>
        public bool IsVerificationMode
        {
            get => _isVerificationMode;
            private set
            {
                if (SetField(ref _isVerificationMode, value))
                {
                    OnPropertyChanged(nameof(IsLoginMode));
                    OnPropertyChanged(nameof(CanResendOtp));
                    OnPropertyChanged(nameof(ResendOtpButtonText));
                    ResendOtpCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// This flag also feeds IsLoginMode, which is notified whenever it changes.
        /// </summary>
        public bool IsForgotPasswordMode
        {
            get => _isForgotPasswordMode;
            private set
            {
                if (SetField(ref _isForgotPasswordMode, value)) OnPropertyChanged(nameof(IsLoginMode));
            }
        }

        public bool IsRegisterPasswordVisible
        {
            get => _isRegisterPasswordVisible;
            set => SetField(ref _isRegisterPasswordVisible, value);
        }

        public bool IsRegisterConfirmPasswordVisible
        {
            get => _isRegisterConfirmPasswordVisible;
            set => SetField(ref _isRegisterConfirmPasswordVisible, value);
        }

        /// <summary>
        /// Login mode is true only while none of the register, verification or forgot-password
        /// flags is set. Each of those setters raises this property.
        /// </summary>
        public bool IsLoginMode => !IsRegisterMode && !IsVerificationMode && !IsForgotPasswordMode;

        public string RegisterName
        {
            get => _registerName;
            set => SetField(ref _registerName, value);
        }

        public string RegisterEmail
        {
            get => _registerEmail;
            set => SetField(ref _registerEmail, value);
        }

        public string RegisterPassword
        {
            get => _registerPassword;
            set => SetField(ref _registerPassword, value);
        }

        public string RegisterPasswordConfirm
        {
            get => _registerPasswordConfirm;
            set => SetField(ref _registerPasswordConfirm, value);
        }

        public string ForgotPasswordEmail
        {
            get => _forgotPasswordEmail;
            set => SetField(ref _forgotPasswordEmail, value);
        }

        public string ForgotPasswordSuccessMessage
        {
            get => _forgotPasswordSuccessMessage;
            private set => SetField(ref _forgotPasswordSuccessMessage, value);
        }

        /// <summary>
        /// The value is passed through SanitizeOtp before it is stored, so reading OtpCode can
        /// return a different string than was assigned. UpdateOtpDigits runs only when the
        /// sanitized value changes, which keeps the digit boxes in step with it.
        /// </summary>
        public string OtpCode
        {
            get => _otpCode;
            set
            {
                var sanitized = SanitizeOtp(value);
                if (SetField(ref _otpCode, sanitized)) UpdateOtpDigits();
            }
        }

        /// <summary>
        /// The six digit properties have private setters; they are filled from OtpCode by
        /// UpdateOtpDigits rather than edited directly.
        /// </summary>
        public string OtpDigit1
        {
            get => _otpDigit1;
            private set => SetField(ref _otpDigit1, value);
        }

        public string OtpDigit2
        {
            get => _otpDigit2;
            private set => SetField(ref _otpDigit2, value);
        }

        public string OtpDigit3
        {
            get => _otpDigit3;
            private set => SetField(ref _otpDigit3, value);
        }

        public string OtpDigit4
        {
            get => _otpDigit4;
            private set => SetField(ref _otpDigit4, value);
        }

        public string OtpDigit5
        {
            get => _otpDigit5;
            private set => SetField(ref _otpDigit5, value);
        }

        public string OtpDigit6
        {
            get => _otpDigit6;
            private set => SetField(ref _otpDigit6, value);
        }

        public string VerificationMessage
        {
            get => _verificationMessage;
            private set => SetField(ref _verificationMessage, value);
        }

        public string VerificationEmail
        {
            get => _verificationEmail;
            private set => SetField(ref _verificationEmail, value);
        }

        /// <summary>
        /// Expiry and challenge text are read-only to the view and are set during verification
        /// setup.
        /// </summary>
        public string VerificationExpiryText
        {
            get => _verificationExpiryText;
            private set => SetField(ref _verificationExpiryText, value);
        }

        /// <summary>
        /// Counts down the resend cooldown. Every change re-raises CanResendOtp, the button text
        /// and the resend command state, so the button re-enables on the tick that reaches zero.
        /// </summary>
        public int OtpResendSecondsRemaining
        {
            get => _otpResendSecondsRemaining;
            private set
            {
                if (SetField(ref _otpResendSecondsRemaining, value))
                {
                    OnPropertyChanged(nameof(CanResendOtp));
                    OnPropertyChanged(nameof(ResendOtpButtonText));
                    ResendOtpCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Resend is allowed only in verification mode, while not busy, and once the countdown is
        /// at zero or below.
        /// </summary>
        public bool CanResendOtp => IsVerificationMode && !IsBusy && OtpResendSecondsRemaining <= 0;

        /// <summary>
        /// The template is translated first and the placeholder replaced afterwards, so every
        /// translation must keep the literal {seconds} token. For example, at 42 remaining the text
        /// reads "Resend in 42s" in English; at 0 it is the "Resend Code" text.
        /// </summary>
        public string ResendOtpButtonText => OtpResendSecondsRemaining > 0
            ? LocalizationService.Instance.Translate("Resend in {seconds}s").Replace("{seconds}", OtpResendSecondsRemaining.ToString())
            : LocalizationService.Instance.Translate("Resend Code");

        /// <summary>
        /// Both VerifyOtpAsync and ResendOtpAsync refuse to run while this id is blank, because
        /// every verification call is keyed by it.
        /// </summary>
        public string VerificationChallengeId
        {
            get => _verificationChallengeId;
            private set => SetField(ref _verificationChallengeId, value);
        }

        /// <summary>
        /// The field checks run before IsBusy is set, so a validation failure never locks the UI.
        /// On success the order matters: the session and token come first, because the later loads
        /// are authenticated calls, and ExecutePendingQuickAction runs only after all three loads
        /// finish.
        /// </summary>
        private async Task LoginAsync()
        {
            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                StatusMessage = "Enter your email and password to sign in.";
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = string.Empty;
                // The 30-second token bounds only the login request itself, not the data loads
                // that follow it.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The email is trimmed but the password is not, so leading or trailing spaces
                // remain part of the password.
                _session = await _apiClient.LoginAsync(Email.Trim(), Password, cts.Token);
                _apiClient.SetAuthToken(_session.Token);
                IsAuthenticated = true;
                RaiseProfileStateChanged();
                StatusMessage = string.Empty;
                // The password is cleared only on success; a failed attempt keeps it for retry.
                Password = string.Empty;
                // ignoreBusy is needed here: this method already holds IsBusy, so a normal
                // LoadServersAsync call would return at once and load nothing.
                await LoadServersAsync(ignoreBusy: true);
                await EnsurePaymentMethodsLoadedAsync(forceRefresh: true);
                await EnsureProfileSummaryLoadedAsync(forceRefresh: true);
                ExecutePendingQuickAction();
            }
            catch (VerificationRequiredException ex)
            {
                // The server answered that an email code is required, so the UI switches into
                // verification mode with the returned challenge instead of reporting an error.
                BeginVerification(ex.Verification);
                StatusMessage = SanitizeErrorMessage(ex.Verification.Message);
            }
            catch (Exception ex)
            {
                // BuildAuthError receives the fallback text used when the exception cannot be
                // turned into a user message.
                StatusMessage = BuildAuthError(ex, "We couldn’t sign you in right now. Please try again.");
            }
            finally
            {
                // IsBusy is reset on success, on verification and on failure, but the early
                // validation returns never set it.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Validation runs in a fixed order: required fields, then the password rules from
        /// GetPasswordIssue, then the confirmation match. The first problem found becomes the
        /// status message.
        /// </summary>
        private async Task RegisterAsync()
        {
            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(RegisterName) || string.IsNullOrWhiteSpace(RegisterEmail) || string.IsNullOrWhiteSpace(RegisterPassword))
            {
                StatusMessage = LocalizationService.Instance.Translate("Please complete all required fields.");
                return;
            }

            var passwordIssue = GetPasswordIssue(RegisterPassword);
            if (!string.IsNullOrWhiteSpace(passwordIssue))
            {
                StatusMessage = passwordIssue;
                return;
            }

            // The comparison is ordinal, so it is case-sensitive and culture-independent: "Abc1"
            // and "abc1" do not match.
            if (!string.Equals(RegisterPassword, RegisterPasswordConfirm, StringComparison.Ordinal))
            {
                StatusMessage = LocalizationService.Instance.Translate("Passwords do not match.");
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = string.Empty;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Both the password and its confirmation are sent to the API after the local match
                // check.
                _session = await _apiClient.RegisterAsync(RegisterName.Trim(), RegisterEmail.Trim(), RegisterPassword, RegisterPasswordConfirm, cts.Token);
                _apiClient.SetAuthToken(_session.Token);
                IsAuthenticated = true;
                RaiseProfileStateChanged();
                StatusMessage = string.Empty;
                // The registration fields are cleared only after the account and session exist, so
                // a failed request leaves the form filled.
                ClearRegisterFields();
                await LoadServersAsync(ignoreBusy: true);
                await EnsurePaymentMethodsLoadedAsync(forceRefresh: true);
                await EnsureProfileSummaryLoadedAsync(forceRefresh: true);
            }
            catch (VerificationRequiredException ex)
            {
                BeginVerification(ex.Verification);
                StatusMessage = SanitizeErrorMessage(ex.Verification.Message);
            }
            catch (Exception ex)
            {
                StatusMessage = BuildAuthError(ex, "We couldn’t create your account right now. Please try again.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// IsPasswordResetEnabled is checked again here because the command's enabled state can lag
        /// behind the flag.
        /// </summary>
        private async Task SendPasswordResetAsync()
        {
            if (IsBusy) return;
            if (!IsPasswordResetEnabled)
            {
                StatusMessage = LocalizationService.Instance.Translate("Password recovery is currently unavailable.");
                return;
            }

            var email = ForgotPasswordEmail.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                StatusMessage = LocalizationService.Instance.Translate("Enter your email address.");
                return;
            }

            if (!email.Contains('@') || !email.Contains('.'))
            {
                StatusMessage = LocalizationService.Instance.Translate("Enter a valid email address.");
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = string.Empty;
                // The old success text is cleared before the request, so a failed retry does not
                // leave a stale confirmation on screen.
                ForgotPasswordSuccessMessage = string.Empty;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The confirmation shown is the text the API returns, not a local string.
                ForgotPasswordSuccessMessage = await _apiClient.RequestPasswordResetAsync(email, cts.Token);
            }
            catch (Exception ex)
            {
                StatusMessage = BuildAuthError(ex, "We couldn’t send the reset link right now. Please try again.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Needs a challenge id from an earlier login or registration and a non-blank code. On
        /// success it goes through the same session and data loads as login, then leaves
        /// verification mode.
        /// </summary>
        private async Task VerifyOtpAsync()
        {
            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(VerificationChallengeId))
            {
                StatusMessage = "Verification request missing. Please sign in again.";
                return;
            }

            if (string.IsNullOrWhiteSpace(OtpCode))
            {
                StatusMessage = "Enter the verification code sent to your email.";
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "Verifying...";
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The code is trimmed again here as well as sanitized by the OtpCode setter.
                _session = await _apiClient.VerifyEmailOtpAsync(VerificationChallengeId, OtpCode.Trim(), cts.Token);
                _apiClient.SetAuthToken(_session.Token);
                IsAuthenticated = true;
                RaiseProfileStateChanged();
                StatusMessage = "Welcome " + _session.UserEmail;
                // Verification mode ends after IsAuthenticated is set, so the view moves straight
                // to the signed-in state.
                EndVerification();
                await LoadServersAsync(ignoreBusy: true);
                await EnsurePaymentMethodsLoadedAsync(forceRefresh: true);
                await EnsureProfileSummaryLoadedAsync(forceRefresh: true);
                ExecutePendingQuickAction();
            }
            catch (Exception ex)
            {
                StatusMessage = BuildAuthError(ex, "We couldn’t verify the code right now. Please try again.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The cooldown check comes first so the user gets a wait message instead of a silent
        /// no-op. The 20-second timeout is shorter than the 30 seconds used for the other auth
        /// calls.
        /// </summary>
        private async Task ResendOtpAsync()
        {
            if (!CanResendOtp)
            {
                StatusMessage = LocalizationService.Instance.Translate("Please wait before requesting another code.");
                return;
            }

            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(VerificationChallengeId))
            {
                StatusMessage = "Verification request missing. Please sign in again.";
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "Resending code...";
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var verification = await _apiClient.ResendEmailOtpAsync(VerificationChallengeId, cts.Token);
                // The returned challenge goes back through BeginVerification, which refreshes the
                // verification state with the new details.
                BeginVerification(verification);
                StatusMessage = verification.Message;
                // The 60-second cooldown starts only after a successful resend; a failed request
                // leaves resend available.
                StartOtpResendCooldown(60);
            }
            catch (Exception ex)
            {
                StatusMessage = BuildAuthError(ex, "We couldn’t resend the code right now. Please try again.");
            }
            finally
            {
                IsBusy = false;
            }
        }


        /// <summary>
        /// With ignoreBusy true, the caller is assumed to hold IsBusy; this method then neither
        /// checks nor changes it. That is how the sign-in paths load servers while staying busy.
        /// </summary>
        private async Task LoadServersAsync(bool ignoreBusy = false)
        {
            if (!ignoreBusy && IsBusy) return;
            try
            {
                if (!ignoreBusy) IsBusy = true;
                StatusMessage = "Loading servers...";
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The protocol is normalized once and used for both the catalog request and the
                // local filter below.
                var protocol = NormalizeProtocol(SelectedProtocol);
                var list = await _apiClient.GetServerCatalogAsync(protocol, cts.Token);
                // Servers is cleared only after the catalog request succeeds, so a failed or
                // timed-out request leaves the previous list in place.
                Servers.Clear();
                // Only when the normalized protocol is vless_reality is the list narrowed to
                // servers that support it; any other protocol keeps the whole catalog.
                var filteredList = protocol == "vless_reality"
                    ? list.Where(server => server.SupportsProtocol("vless_reality"))
                    : list;

                foreach (var server in filteredList)
                {
                    Servers.Add(server);
                }

                HasServers = Servers.Count > 0;
                // A selected server without vless_reality support is dropped, so the next connect
                // picks one through ResolvePreferredAutoConnectServer.
                if (SelectedServer is not null && !SelectedServer.SupportsProtocol("vless_reality"))
                {
                    SelectedServer = null;
                }
                // The filtered view is refreshed after the collection and selection have settled.
                ApplyServerFilter();
                StatusMessage = Servers.Count > 0
                    ? "Servers loaded."
                    : "No VLESS servers available for your plan.";
            }
            catch (Exception ex)
            {
                StatusMessage = BuildFriendlyError(ex);
            }
            finally
            {
                if (!ignoreBusy) IsBusy = false;
            }
        }

        /// <summary>
        /// The transition flag and RaiseCommandStates make Disconnect and Toggle usable while the
        /// connect runs. Every early return still passes through finally, which clears both flags
        /// and re-queries the commands.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                _isConnectionTransition = true;
                RaiseCommandStates();
                StatusMessage = "Connecting...";
                // With no servers loaded there is nothing to choose from, so the attempt ends
                // before any API call.
                if (Servers.Count == 0)
                {
                    StatusMessage = "No VLESS servers available for your plan.";
                    return;
                }

                if (SelectedServer is null)
                {
                    // With nothing selected, the last used eligible server is preferred, otherwise
                    // the first eligible one in list order.
                    SelectedServer = ResolvePreferredAutoConnectServer();
                }

                // A premium server without a premium profile sends the user to the subscription
                // page, and its data starts loading without being awaited.
                if (SelectedServer is not null && SelectedServer.IsPremium && !IsProfilePremium)
                {
                    StatusMessage = "This server requires a premium plan.";
                    SetCurrentPage("profile-subscription");
                    _ = EnsureSubscriptionPageDataLoadedAsync(false);
                    return;
                }

                _connectCts?.Dispose();
                // A single 30-second token covers the whole sequence: session start, config fetch,
                // engine start, health check and kill switch. It lives in _connectCts and is
                // disposed and cleared in finally.
                _connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var ct = _connectCts.Token;
                // The server id and protocol are captured here and sent as the request; the API
                // may assign a different server or protocol in its reply.
                var requestedServerId = SelectedServer?.Id;
                var requestedProtocol = NormalizeProtocol(SelectedProtocol);
                if (SelectedServer is not null && !SelectedServer.SupportsProtocol("vless_reality"))
                {
                    StatusMessage = "Selected server does not support VLESS.";
                    return;
                }

                if (SelectedServer is null)
                {
                    StatusMessage = "No eligible server is available for your plan.";
                    return;
                }

                var launchData = await _apiClient.StartConnectionAsync(requestedServerId, requestedProtocol, ct);
                // A server the API assigns with a positive Id takes priority over the local
                // selection.
                var server = launchData.Server.Id > 0 ? launchData.Server : SelectedServer ?? new ServerModel { Name = "Auto", CountryName = "Smart Connect" };
                var protocol = NormalizeProtocol(launchData.Protocol);
                // The log id is stored before any later step can fail, so SafeDisconnectOnFailure
                // can close this session on the server if config, engine or health fails.
                _connectionLogId = launchData.ConnectionLogId;
                if (server.Id <= 0)
                {
                    throw new InvalidOperationException("No server was assigned. Please select a server and try again.");
                }
                // The config is fetched for the server and protocol the API settled on, not the
                // ones requested.
                var config = await _apiClient.GetServerConfigAsync(server.Id, protocol, ct);
                await _vpnEngine.ConnectAsync(server, protocol, config, ct);
                // Health is checked before the kill switch is enabled; a failed check throws and
                // takes the cleanup path below.
                await EnsureTunnelHealthyAsync(ct);
                // KS is enabled after tunnel health verification to avoid black-holing traffic during handshake.
                if (KillSwitchEnabled)
                {
                    await _vpnEngine.EnableKillSwitchAsync(protocol, config, ct);
                }
                // Connected state and last-server memory are set only after every step succeeded,
                // so ResolvePreferredAutoConnectServer only ever remembers a server that actually
                // connected.
                IsConnected = true;
                StatusMessage = "Connected.";
                _lastServer = server;
                _lastProtocol = protocol;
                if (server.Id > 0)
                {
                    SelectedServer = server;
                }
                UpdateConnectedServer(server);
                if (ShowPopupNotifications && _notificationService is not null)
                {
                    // When the connected country text is blank, the popup falls back to the app
                    // name as its location.
                    var location = string.IsNullOrWhiteSpace(ConnectedCountryText) ? "GalteTia" : ConnectedCountryText.Trim();
                    _notificationService.ShowConnectionStatus("VPN connected", location);
                }
                // The ping host and fresh monitors are set up before the timers start, because the
                // tick handlers read them.
                _pingHost = ResolvePingHost(server, config);
                _trafficMonitor = new TrafficMonitor(protocol);
                _pingMonitor = new PingMonitor();
                StartHeartbeat();
                StartMonitor();
                StartUiTimer();
                StartTrafficTimer();
                StartPingTimer();
            }
            catch (OperationCanceledException)
            {
                // The 30-second connect token expiring also ends up here, so a timeout is reported
                // as a cancellation.
                StatusMessage = "Connection canceled.";
                // A connect that timed out after the engine started would otherwise leave the
                // tunnel up while the app shows it as not connected.
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _vpnEngine.DisconnectAsync(cleanupCts.Token);
                await SafeDisconnectOnFailure();
            }
            catch (Exception ex)
            {
                // The kill switch is turned off and the engine stopped before the session is
                // reported, because a connect that failed after starting them would otherwise
                // leave all traffic blocked, or the tunnel up while the app shows it as not
                // connected.
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _vpnEngine.DisableKillSwitchAsync(cleanupCts.Token);
                await _vpnEngine.DisconnectAsync(cleanupCts.Token);
                // SafeDisconnectOnFailure runs after the engine stops. The friendly error is set
                // last so that it is the message left on screen.
                await SafeDisconnectOnFailure();
                StatusMessage = BuildFriendlyError(ex);
            }
            finally
            {
                // The connect token is always disposed and cleared, whatever the outcome.
                _connectCts?.Dispose();
                _connectCts = null;
                _isConnectionTransition = false;
                IsBusy = false;
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Prefers the last connected server if it is still in the list, has a positive id,
        /// supports the chosen protocol and is allowed by the plan. Otherwise it takes the first
        /// server in list order that meets the same two conditions. For example, if the last server
        /// was premium and the profile is not, it is skipped and the first free matching server is
        /// returned. The result is null when nothing qualifies.
        /// </summary>
        private ServerModel? ResolvePreferredAutoConnectServer()
        {
            var protocol = NormalizeProtocol(SelectedProtocol);
            if (_lastServer != null)
            {
                var lastMatch = Servers.FirstOrDefault(server =>
                    server.Id > 0 &&
                    server.Id == _lastServer.Id &&
                    server.SupportsProtocol(protocol) &&
                    (!server.IsPremium || IsProfilePremium));
                if (lastMatch != null)
                {
                    return lastMatch;
                }
            }

            return Servers.FirstOrDefault(server =>
                server.SupportsProtocol(protocol) &&
                (!server.IsPremium || IsProfilePremium));
        }

        /// <summary>
        /// Cancellation during the 2-second wait throws OperationCanceledException, which
        /// ConnectAsync reports as canceled. An unhealthy tunnel throws InvalidOperationException
        /// instead, which takes the general cleanup path.
        /// </summary>
        private async Task EnsureTunnelHealthyAsync(CancellationToken cancellationToken)
        {
            // Brief settle time after interface/route setup before validation.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

            if (!await _vpnEngine.IsTunnelHealthyAsync(cancellationToken))
            {
                throw new InvalidOperationException("We couldn’t establish a secure connection. Please try again or choose another server.");
            }
        }

        /// <summary>
        /// The stopwatch restarts, so the displayed duration counts from this connect. The timer is
        /// created only once, and its handler is removed before being added so repeated connects do
        /// not attach it twice; a double attach would run every tick twice. The other Start methods
        /// below follow the same pattern.
        /// </summary>
        private void StartHeartbeat()
        {
            _sessionStopwatch = System.Diagnostics.Stopwatch.StartNew();
            UpdateConnectionDuration();
            _heartbeatTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            _heartbeatTimer.Tick -= HeartbeatTimer_Tick;
            _heartbeatTimer.Tick += HeartbeatTimer_Tick;
            _heartbeatTimer.Start();
        }

        /// <summary>
        /// Stop only pauses the stopwatch and timer without detaching the handler, so the next
        /// StartHeartbeat reuses the same timer.
        /// </summary>
        private void StopHeartbeat()
        {
            _sessionStopwatch?.Stop();
            _heartbeatTimer?.Stop();
        }

        /// <summary>
        /// Ticks every second to refresh the displayed session duration.
        /// </summary>
        private void StartUiTimer()
        {
            _uiTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _uiTimer.Tick -= UiTimer_Tick;
            _uiTimer.Tick += UiTimer_Tick;
            _uiTimer.Start();
        }

        private void StopUiTimer()
        {
            _uiTimer?.Stop();
        }

        /// <summary>
        /// Ticks every 5 seconds; each tick refreshes the ping readings.
        /// </summary>
        private void StartPingTimer()
        {
            _pingTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _pingTimer.Tick -= PingTimer_Tick;
            _pingTimer.Tick += PingTimer_Tick;
            _pingTimer.Start();
        }

        private void StopPingTimer()
        {
            _pingTimer?.Stop();
        }

        /// <summary>
        /// Ticks every second; each tick refreshes the traffic counters.
        /// </summary>
        private void StartTrafficTimer()
        {
            _trafficTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _trafficTimer.Tick -= TrafficTimer_Tick;
            _trafficTimer.Tick += TrafficTimer_Tick;
            _trafficTimer.Start();
        }

        private void StopTrafficTimer()
        {
            _trafficTimer?.Stop();
        }

        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the tick handlers can update bound
        /// properties directly.
        /// </summary>
        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            UpdateConnectionDuration();
        }

        /// <summary>
        /// Event handlers must return void, so this is async void. An exception escaping the
        /// awaited refresh would surface on the dispatcher rather than returning to a caller.
        /// CancellationToken.None means no timeout is imposed at this level.
        /// </summary>
        private async void TrafficTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshTrafficMetricsAsync(CancellationToken.None);
        }

        /// <summary>
        /// Same pattern as the traffic tick, with no cancellation at this level.
        /// </summary>
        private async void PingTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshPingMetricsAsync(CancellationToken.None);
        }

        /// <summary>
        /// Best-effort session close: it does nothing when no session id was recorded, sends zero
        /// for all three numeric values, swallows any failure so cleanup never throws into
        /// ConnectAsync's catch, and always clears the id so the same session is not reported
        /// twice.
        /// </summary>
        private async Task SafeDisconnectOnFailure()
        {
            if (_connectionLogId is null)
            {
                return;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _apiClient.DisconnectAsync(_connectionLogId.Value, 0, 0, 0, cts.Token);
            }
            catch
            {
            }
            finally
            {
                _connectionLogId = null;
            }
        }

        /// <summary>
        /// Ticks every 10 seconds and reuses the same create-once, attach-once timer pattern as the
        /// other Start methods.
        /// </summary>
        private void StartMonitor()
        {
            _monitorTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _monitorTimer.Tick -= MonitorTimer_Tick;
            _monitorTimer.Tick += MonitorTimer_Tick;
            _monitorTimer.Start();
        }

        private void StopMonitor()
        {
            _monitorTimer?.Stop();
        }
    }
}
