/*
 * Holds the backing fields and bindable properties of the main view model: connection state and
 * live statistics, sign-up and verification input, profile and billing data, support tickets,
 * feedback, and managed page text. When SetField reports a change, a setter whose value feeds
 * other bindings raises those extra property names as well. Busy flags call RaiseCanExecuteChanged
 * on their commands, so buttons enable and disable with them. Many read-only properties are
 * computed on each read from private fields; they pass English templates through
 * LocalizationService.Instance.Translate and fill {tokens} with ReplaceTokens. Their displayed
 * text therefore updates only when a change is raised for their name. Quick actions requested from
 * outside are queued here and run after sign-in.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.App.ViewModels;

/// <summary>
/// The state the other parts of the view model read and write, and the texts derived from it.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const string GenericFallbackMessage = "Something went wrong. Please try again.";
    private const string SupportMaintenanceDefaultMessage = "Support center is under maintenance. Please try again later.";
    private const string SupportPortalBaseUrl = "https://vpn-service.example/support";

    private readonly ApiClient _apiClient;
    private readonly VpnEngineService _vpnEngine;
    /// <summary>
    /// Nullable, unlike the API client and the engine, so every use must allow for it being absent.
    /// </summary>
    private readonly DesktopNotificationService? _notificationService;
    /// <summary>
    /// Created by the view model itself rather than passed in like the other services.
    /// </summary>
    private readonly SpeedTestService _speedTestService = new();
    /// <summary>
    /// The view over Servers exposed as ServersView. The ServerSearchText and ServerFilterMode
    /// setters reapply its filter.
    /// </summary>
    private readonly ICollectionView _serversView;
    /// <summary>
    /// The signed-in session, or null. ProfileDisplayName and ProfileEmail read its user fields and
    /// fall back to empty text when it is null.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// A normalized action from QueueQuickAction, or null. It is cleared before the action runs, so
    /// each queued action runs at most once.
    /// </summary>
    private string? _pendingQuickAction;

    private CancellationTokenSource? _connectCts;
    private long? _connectionLogId;
    private bool _isConnectionTransition;
    private bool _reconnectInProgress;
    private bool _isHandlingNetworkLoss;
    private ServerModel? _lastServer;
    /// <summary>
    /// Starts with the same value as _selectedProtocol's default.
    /// </summary>
    private string _lastProtocol = "vless_reality";
    private string _pingHost = string.Empty;
    private TrafficMonitor? _trafficMonitor;
    private PingMonitor? _pingMonitor;
    private Stopwatch? _sessionStopwatch;
    private TrafficSnapshot _lastTrafficSample;
    private DateTimeOffset? _lastTrafficSampleAt;
    private DateTimeOffset? _lastPingSampleAt;
    private bool _isTrafficSampling;
    private bool _isPingSampling;
    private DispatcherTimer? _heartbeatTimer;
    private DispatcherTimer? _uiTimer;
    private DispatcherTimer? _pingTimer;
    private DispatcherTimer? _trafficTimer;
    private DispatcherTimer? _monitorTimer;
    /// <summary>
    /// Has no setter in this class. IsServerListOpen only reads it, so code that changes the field
    /// must raise IsServerListOpen itself.
    /// </summary>
    private bool _isServerListOpen;

    private bool _isRegisterMode;
    private bool _isVerificationMode;
    private bool _isForgotPasswordMode;
    private bool _isRegisterPasswordVisible;
    private bool _isRegisterConfirmPasswordVisible;
    private string _registerName = string.Empty;
    private string _registerEmail = string.Empty;
    private string _registerPassword = string.Empty;
    private string _registerPasswordConfirm = string.Empty;
    private string _forgotPasswordEmail = string.Empty;
    private string _forgotPasswordSuccessMessage = string.Empty;
    private string _otpCode = string.Empty;
    private string _otpDigit1 = string.Empty;
    private string _otpDigit2 = string.Empty;
    private string _otpDigit3 = string.Empty;
    private string _otpDigit4 = string.Empty;
    private string _otpDigit5 = string.Empty;
    private string _otpDigit6 = string.Empty;
    private string _verificationMessage = string.Empty;
    private string _verificationEmail = string.Empty;
    private string _verificationExpiryText = string.Empty;
    private string _verificationChallengeId = string.Empty;
    private int _otpResendSecondsRemaining;
    private DateTimeOffset? _verificationExpiresAt;
    private DateTimeOffset? _otpResendAvailableAt;
    private DispatcherTimer? _verificationCountdownTimer;
    private DispatcherTimer? _otpResendCountdownTimer;

    private DateTimeOffset? _profileSummaryLoadedAt;
    private DateTimeOffset? _profileSubscriptionLoadedAt;
    private DateTimeOffset? _profilePaymentsLoadedAt;
    private DateTimeOffset? _profileNotificationsLoadedAt;
    private DateTimeOffset? _profileAnnouncementsLoadedAt;
    private DateTimeOffset? _profileDevicesLoadedAt;
    private DateTimeOffset? _profilePaymentMethodsLoadedAt;
    private DateTimeOffset? _supportTicketsLoadedAt;
    private DateTimeOffset? _managedContentLoadedAt;
    private int _profileActiveDevices;
    /// <summary>
    /// Device counts start at 1, not 0. ProfileDevicesPercent divides by _profileMaxDevices, so
    /// this start value keeps that division defined before profile data arrives.
    /// </summary>
    private int _profileTotalDevices = 1;
    private int _profileMaxDevices = 1;
    private bool _profileCanManageOtherDevices;
    /// <summary>
    /// Compared case-insensitively with "premium" in IsProfilePremium; any other value counts as
    /// free.
    /// </summary>
    private string _profilePlanAccessLevel = string.Empty;
    private bool _profileHasActiveSubscription;
    private bool _profileHasCurrentSubscription;
    private string _profileCurrentPlanName = string.Empty;
    private string _profileCurrentStatus = string.Empty;
    private string _profileCurrentBillingCycle = string.Empty;
    /// <summary>
    /// Null means not known: the price badge then shows "-", and a null _profileCurrentExpiresAt
    /// makes the expiry badge read "No expiry".
    /// </summary>
    private decimal? _profileCurrentPrice;
    private string _profileCurrentCurrency = string.Empty;
    private DateTimeOffset? _profileCurrentExpiresAt;
    /// <summary>
    /// When null, the expiry checks fall back to ProfileDaysLeft.
    /// </summary>
    private int? _profileCurrentDaysLeft;
    private int? _selectedProfilePaymentPlanId;
    // Card is the gateway InitializeProfilePaymentMethods preselects when nothing is chosen yet.
    private string _selectedProfilePaymentGateway = "card";
    /// <summary>
    /// When null, HasCouponPreview is false and all three coupon preview texts return an empty
    /// string.
    /// </summary>
    private CouponPreview? _couponPreview;
    private string _selectedLanguageCode = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isBusy = false;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private bool _isLoginPasswordVisible = false;
    private bool _isAuthenticated = false;
    private bool _isPasswordResetEnabled = true;
    private bool _isSupportCenterVisible = true;
    private bool _isSupportCenterMaintenanceMode = false;
    private string _supportCenterMaintenanceMessage = string.Empty;
    /// <summary>
    /// Page key for the current view; starts on "home" and has a private setter.
    /// </summary>
    private string _currentPage = "home";
    private bool _hasServers = false;
    private bool _isServerFilterEmpty = false;
    private string _serverSearchText = string.Empty;
    private string _serverFilterMode = "all";
    private ServerModel? _selectedServer;
    private string _selectedProtocol = "vless_reality";
    private bool _isConnected = false;
    private bool _killSwitchEnabled = false;
    private bool _autoReconnectEnabled = true;
    private bool _showPopupNotifications = true;
    private bool _splitTunnelingEnabled = false;
    private long _bytesIn = 0;
    private long _bytesOut = 0;
    private int _pingMs = 0;
    private int _jitterMs = 0;
    private double _packetLossPercent = 0;
    private string _connectionDurationText = "00:00:00";
    private string _downloadRateText = "0 KB/s";
    private string _uploadRateText = "0 KB/s";
    private string _connectedCountryText = "Not connected yet";
    private string _connectedServerIpText = string.Empty;
    private bool _isSpeedTestRunning = false;
    private string _speedTestStatusText = string.Empty;
    private string _speedTestPingText = "N/A";
    private string _speedTestJitterText = "N/A";
    private string _speedTestDownloadText = "N/A";
    private string _speedTestUploadText = "N/A";
    private string _speedTestGaugeText = "0.0";
    private string _speedTestPeakText = "N/A";
    private string _speedTestPublicIpText = "-";
    private string _speedTestCountryText = "-";
    private string _speedTestCountryFlagUrl = string.Empty;
    private string _speedTestTestedAtText = string.Empty;
    private string _profilePlanName = string.Empty;
    private int _profileDaysLeft = 0;
    private string _profileSubscriptionStatus = string.Empty;
    private bool _isProfileSubscriptionLoading = false;
    private bool _isSubscriptionCancellationInProgress = false;
    private string _profilePaymentsStatus = string.Empty;
    private bool _isProfilePaymentsLoading = false;
    private string _profileNotificationsStatus = string.Empty;
    private bool _isProfileNotificationsLoading = false;
    private int _profileUnreadNotificationsCount = 0;
    private string _profileAnnouncementsStatus = string.Empty;
    private bool _isProfileAnnouncementsLoading = false;
    private string _profileDevicesStatus = string.Empty;
    private bool _isProfileDevicesLoading = false;
    private bool _isRevokingOtherDevices = false;
    private string _profilePaymentCenterStatus = string.Empty;
    private bool _isProfilePaymentCheckoutLaunching = false;
    private bool _isProfilePaymentStatusSyncing = false;
    private string _couponCode = string.Empty;
    private string _couponStatusMessage = string.Empty;
    private bool _isCouponChecking = false;
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    private bool _isChangingPassword = false;
    private string _supportStatusFilter = string.Empty;
    private string _supportTicketsStatus = string.Empty;
    private bool _isSupportTicketsLoading = false;
    private SupportTicket? _selectedSupportTicket;
    private ObservableCollection<SupportMessage>? _selectedTicketMessages;
    private string _newTicketSubject = string.Empty;
    private string _newTicketMessage = string.Empty;
    private string _newTicketCategory = "technical";
    private string _newTicketPriority = "medium";
    private string _newTicketAttachmentPath = string.Empty;
    private string _supportTicketSubmitStatus = string.Empty;
    private bool _isSubmittingSupportTicket = false;
    private string _newReplyMessage = string.Empty;
    private string _newReplyAttachmentPath = string.Empty;
    private string _replySubmitStatus = string.Empty;
    private bool _isSubmittingReply = false;
    private bool _isClosingSupportTicket = false;
    private string _feedbackSubject = string.Empty;
    private string _feedbackMessage = string.Empty;
    private int _feedbackRating = 0;
    private string _feedbackAttachmentPath = string.Empty;
    private string _feedbackSubmitStatus = string.Empty;
    private bool _isSubmittingFeedback = false;
    private string _aboutDescription = string.Empty;
    private string _aboutLogoUrl = string.Empty;
    private string _privacyPolicyTitle = string.Empty;
    private string _privacyPolicyBody = string.Empty;
    private string _confidentialityPolicyTitle = string.Empty;
    private string _confidentialityPolicyBody = string.Empty;
    private string _managedContentStatus = string.Empty;
    private bool _isManagedContentLoading = false;

    public ObservableCollection<ServerModel> Servers { get; } = new();
    public ICollectionView ServersView => _serversView;
    public ObservableCollection<SupportTicket> SupportTickets { get; } = new();
    /// <summary>
    /// Has no initializer, so a constructor must assign it. IsSupportTicketsEmpty reads its
    /// IsEmpty, and the SupportStatusFilter setter calls its Refresh.
    /// </summary>
    public ICollectionView SupportTicketsView { get; }
    public ObservableCollection<SocialLink> AboutSocialLinks { get; } = new();
    public ObservableCollection<ProfileSubscriptionPlan> ProfilePlans { get; } = new();
    public ObservableCollection<ProfilePaymentEntry> ProfilePayments { get; } = new();
    public ObservableCollection<ProfileNotificationEntry> ProfileNotifications { get; } = new();
    public ObservableCollection<ProfileAnnouncementEntry> ProfileAnnouncements { get; } = new();
    public ObservableCollection<ProfileConnectedDeviceEntry> ProfileConnectedDevices { get; } = new();
    public ObservableCollection<ProfilePaymentMethodOption> ProfilePaymentMethods { get; } = new();
    /// <summary>
    /// Forwards the static list, so the bindings offer exactly the codes that
    /// LocalizationService.SetLanguage accepts.
    /// </summary>
    public IReadOnlyList<LanguageOption> SupportedLanguages => LocalizationService.SupportedLanguages;

    public bool IsServerListOpen => _isServerListOpen;

    /// <summary>
    /// With no server chosen, this shows the translated "Fastest Server"; otherwise
    /// ResolveHomeServerName supplies the name. The SelectedServer setter raises this property.
    /// </summary>
    public string SelectedServerName => SelectedServer is null
        ? LocalizationService.Instance.Translate("Fastest Server")
        : ResolveHomeServerName(SelectedServer);

    /// <summary>
    /// Both labels go through Translate; the IsConnected setter raises this property when the state
    /// flips.
    /// </summary>
    public string ConnectionButtonText => LocalizationService.Instance.Translate(IsConnected ? "Disconnect" : "Connect");

    public string ProfileDisplayName => string.IsNullOrWhiteSpace(_session?.UserName)
        ? (ProfileEmail.Split('@')[0])
        : _session.UserName;

    public string ProfileEmail => _session?.UserEmail ?? string.Empty;

    /// <summary>
    /// Takes the first character of the trimmed name in upper case, so " bob" gives "B". An empty
    /// or blank name gives "?".
    /// </summary>
    public string ProfileInitial => string.IsNullOrWhiteSpace(ProfileDisplayName)
        ? "?"
        : ProfileDisplayName.Trim()[..1].ToUpperInvariant();

    /// <summary>
    /// Integer percent clamped to 0 through 100. For example, 3 active of 5 allowed is 300 / 5 =
    /// 60, and 7 of 5 gives 140, which is clamped to 100.
    /// </summary>
    public int ProfileDevicesPercent => Math.Clamp(_profileActiveDevices * 100 / _profileMaxDevices, 0, 100);

    /// <summary>
    /// Translate runs on the template before ReplaceTokens, so a translated entry must keep the
    /// {active} and {max} tokens or the counts will not appear.
    /// </summary>
    public string ProfileDevicesSummary => ReplaceTokens(
        LocalizationService.Instance.Translate("{active} of {max} devices connected"),
        new Dictionary<string, string> { ["{active}"] = _profileActiveDevices.ToString(), ["{max}"] = _profileMaxDevices.ToString() });

    /// <summary>
    /// Like the summary above, this text and the three badge texts after it are rebuilt from the
    /// device counters on every read.
    /// </summary>
    public string ProfileTotalRegisteredText => ReplaceTokens(
        LocalizationService.Instance.Translate("{total} registered devices"),
        new Dictionary<string, string> { ["{total}"] = _profileTotalDevices.ToString() });

    public string ProfileAllowedDevicesText => ReplaceTokens(
        LocalizationService.Instance.Translate("Up to {max} devices"),
        new Dictionary<string, string> { ["{max}"] = _profileMaxDevices.ToString() });

    public string ProfileDevicesConnectedBadgeText => ReplaceTokens(
        LocalizationService.Instance.Translate("{active} connected"),
        new Dictionary<string, string> { ["{active}"] = _profileActiveDevices.ToString() });

    public string ProfileSavedDevicesBadgeText => ReplaceTokens(
        LocalizationService.Instance.Translate("{total} saved"),
        new Dictionary<string, string> { ["{total}"] = _profileTotalDevices.ToString() });

    public bool ProfileCanManageOtherDevices => _profileCanManageOtherDevices;

    /// <summary>
    /// Picks one of two English sentences by the manage flag and then translates it.
    /// </summary>
    public string ProfileDeviceAccessDescription => LocalizationService.Instance.Translate(ProfileCanManageOtherDevices
        ? "This is your main device. You can log out your other devices."
        : "Only your main device can log out other devices.");

    public bool HasProfileConnectedDevices => ProfileConnectedDevices.Count > 0;

    /// <summary>
    /// True from two active devices upward.
    /// </summary>
    public bool HasOtherActiveDevices => _profileActiveDevices > 1;

    public bool HasCurrentSubscription => _profileHasCurrentSubscription;

    /// <summary>
    /// Premium means an active subscription to a plan whose access level is "premium".
    /// </summary>
    public bool IsProfilePremium => _profileHasActiveSubscription &&
                                    string.Equals(_profilePlanAccessLevel, "premium", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The cancel option appears only for a premium plan with a current subscription whose status
    /// does not normalize to "canceled", so a plan that is already canceled hides it.
    /// </summary>
    public bool ShowCancelSubscription => IsProfilePremium && _profileHasCurrentSubscription &&
                                          NormalizePaymentStatusLabel(_profileCurrentStatus) != "canceled";

    public string ProfileTierBadgeText => LocalizationService.Instance.Translate(IsProfilePremium ? "Premium" : "Free");

    public string ProfileAccountTypeText => LocalizationService.Instance.Translate(IsProfilePremium ? "Premium account" : "Free account");

    /// <summary>
    /// The date is shown in local time as yyyy-MM-dd; with no expiry, "-" is inserted instead.
    /// </summary>
    public string ProfileCancelSubscriptionNoticeText => ReplaceTokens(
        LocalizationService.Instance.Translate("Your plan stays active until {date}. After that your account returns to the free plan."),
        new Dictionary<string, string> { ["{date}"] = _profileCurrentExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "-" });

    /// <summary>
    /// A premium plan with seven days or fewer left counts as expiring soon.
    /// </summary>
    public bool IsProfileSubscriptionExpiringSoon => IsProfilePremium && (_profileCurrentDaysLeft ?? ProfileDaysLeft) <= 7;

    /// <summary>
    /// Uses the same days value as IsProfileSubscriptionExpiringSoon but floored at 0, so an expiry
    /// that has already passed, with -2 days left, reads "0 day(s)".
    /// </summary>
    public string ProfileSubscriptionExpiryWarningText => IsProfileSubscriptionExpiringSoon
        ? ReplaceTokens(
            LocalizationService.Instance.Translate("Your subscription expires in {days} day(s). Renew to keep premium access."),
            new Dictionary<string, string> { ["{days}"] = Math.Max(0, _profileCurrentDaysLeft ?? ProfileDaysLeft).ToString() })
        : string.Empty;

    /// <summary>
    /// Falls back to ProfilePlanName when the current plan name is blank.
    /// </summary>
    public string PaymentCenterCurrentPlanBadgeText => string.IsNullOrWhiteSpace(_profileCurrentPlanName) ? ProfilePlanName : _profileCurrentPlanName;

    public string PaymentCenterCurrentStatusBadgeText => LocalizationService.Instance.Translate(NormalizePaymentStatusLabel(_profileCurrentStatus));

    /// <summary>
    /// Two decimals followed by the currency, then trimmed; for example, 9.5 with no currency gives
    /// "9.50".
    /// </summary>
    public string PaymentCenterCurrentPriceBadgeText => _profileCurrentPrice is { } price ? $"{price:0.00} {_profileCurrentCurrency}".Trim() : "-";

    public string PaymentCenterCurrentCycleBadgeText => string.IsNullOrWhiteSpace(_profileCurrentBillingCycle)
        ? "-"
        : LocalizationService.Instance.Translate(_profileCurrentBillingCycle);

    public string PaymentCenterCurrentExpiryBadgeText => _profileCurrentExpiresAt is { } expiresAt
        ? ReplaceTokens(LocalizationService.Instance.Translate("Expires {date}"), new Dictionary<string, string> { ["{date}"] = expiresAt.ToLocalTime().ToString("yyyy-MM-dd") })
        : LocalizationService.Instance.Translate("No expiry");

    /// <summary>
    /// ResolvePaymentCenterPlan picks the plan; the text joins its name, its price with two
    /// decimals, and its currency.
    /// </summary>
    public string PaymentCenterSelectedPlanText => ResolvePaymentCenterPlan() is { } plan
        ? $"{plan.Name} - {plan.Price:0.00} {plan.Currency}".Trim()
        : LocalizationService.Instance.Translate("No plan selected");

    public string PaymentCenterContinueButtonText => LocalizationService.Instance.Translate(ResolvePaymentContinueLabel(SelectedProfilePaymentGateway));

    public string SelectedProfilePaymentGateway
    {
        get => _selectedProfilePaymentGateway;
        private set
        {
            // A null value is stored as empty. On a change, the method list selection is updated
            // first, and then every property derived from ResolveSelectedPaymentMethod is raised,
            // because none of them has a field of its own.
            if (SetField(ref _selectedProfilePaymentGateway, value ?? string.Empty))
            {
                UpdateProfilePaymentMethodSelection(_selectedProfilePaymentGateway);
                OnPropertyChanged(nameof(SelectedProfilePaymentMethodLabel));
                OnPropertyChanged(nameof(SelectedProfilePaymentMethodDescription));
                OnPropertyChanged(nameof(SelectedProfilePaymentMethodLogoUrl));
                OnPropertyChanged(nameof(SelectedProfilePaymentMethodAccentColorHex));
                OnPropertyChanged(nameof(HasSelectedProfilePaymentMethod));
                OnPropertyChanged(nameof(PaymentCenterContinueButtonText));
            }
        }
    }

    /// <summary>
    /// These five properties call ResolveSelectedPaymentMethod on every read. When nothing matches,
    /// the texts are empty, the accent falls back to a fixed color, and
    /// HasSelectedProfilePaymentMethod is false.
    /// </summary>
    public string SelectedProfilePaymentMethodLabel => ResolveSelectedPaymentMethod()?.Label ?? string.Empty;

    public string SelectedProfilePaymentMethodDescription => ResolveSelectedPaymentMethod()?.Description ?? string.Empty;

    public string SelectedProfilePaymentMethodLogoUrl => ResolveSelectedPaymentMethod()?.LogoUrl ?? string.Empty;

    public string SelectedProfilePaymentMethodAccentColorHex => ResolveSelectedPaymentMethod()?.AccentColorHex ?? "#3B82F6";

    public bool HasSelectedProfilePaymentMethod => ResolveSelectedPaymentMethod() is not null;

    public bool HasProfilePaymentMethods => ProfilePaymentMethods.Count > 0;

    /// <summary>
    /// Counts as empty only once loading has finished, so the empty state does not show while
    /// payments are still loading. The IsProfilePaymentsLoading setter raises this property.
    /// </summary>
    public bool IsProfilePaymentsEmpty => !IsProfilePaymentsLoading && ProfilePayments.Count == 0;

    public bool HasCouponPreview => _couponPreview is not null;

    public string CouponPreviewTitle => _couponPreview is null
        ? string.Empty
        : ReplaceTokens(LocalizationService.Instance.Translate("Coupon {code} applied"), new Dictionary<string, string> { ["{code}"] = _couponPreview.Code });

    public string CouponPreviewValue => _couponPreview is null
        ? string.Empty
        : $"{_couponPreview.FinalPrice:0.00} {_couponPreview.Currency}".Trim();

    /// <summary>
    /// DiscountPercent prints with up to two decimals and no trailing zeros, so 15 gives "15" and
    /// 12.5 gives "12.5". The original price uses two fixed decimals.
    /// </summary>
    public string CouponPreviewDiscountText => _couponPreview is null
        ? string.Empty
        : ReplaceTokens(
            LocalizationService.Instance.Translate("{percent}% off, was {price}"),
            new Dictionary<string, string> { ["{percent}"] = _couponPreview.DiscountPercent.ToString("0.##"), ["{price}"] = $"{_couponPreview.OriginalPrice:0.00} {_couponPreview.Currency}".Trim() });

    public string ProfileNotificationsEmptyTitle => GetProfileNotificationsEmptyTitle();

    public string ProfileNotificationsEmptyMessage => GetProfileNotificationsEmptyMessage();

    public string ProfileAnnouncementsEmptyTitle => GetProfileAnnouncementsEmptyTitle();

    public string ProfileAnnouncementsEmptyMessage => GetProfileAnnouncementsEmptyMessage();

    /// <summary>
    /// Reads the view, not the SupportTickets collection, so it reflects whatever the view's filter
    /// lets through.
    /// </summary>
    public bool IsSupportTicketsEmpty => SupportTicketsView.IsEmpty;

    public string SupportEmptyStateTitle => GetSupportEmptyStateTitle();

    public string SupportEmptyStateMessage => GetSupportEmptyStateMessage();

    /// <summary>
    /// A ticket can be closed unless its normalized status is already "closed"; no selection means
    /// false. The SelectedSupportTicket setter raises this property.
    /// </summary>
    public bool CanCloseSelectedSupportTicket => SelectedSupportTicket is not null &&
                                                 NormalizeTicketStatus(SelectedSupportTicket.Status) != "closed";

    /// <summary>
    /// The preview is rebuilt from the path on each read; the three attachment path setters raise
    /// these names when a path changes.
    /// </summary>
    public System.Windows.Media.ImageSource? NewTicketAttachmentPreview => LoadImagePreview(NewTicketAttachmentPath);

    public System.Windows.Media.ImageSource? NewReplyAttachmentPreview => LoadImagePreview(NewReplyAttachmentPath);

    public System.Windows.Media.ImageSource? FeedbackAttachmentPreview => LoadImagePreview(FeedbackAttachmentPath);

    public string SelectedLanguageCode => _selectedLanguageCode;

    public string CurrentLanguageDisplayLabel => ResolveLanguageDisplay(_selectedLanguageCode);

    /// <summary>
    /// Only "Language" is translated here; the label after the colon comes from
    /// ResolveLanguageDisplay and is appended as it is.
    /// </summary>
    public string CurrentLanguageSummaryText => LocalizationService.Instance.Translate("Language") + ": " + CurrentLanguageDisplayLabel;

    /// <summary>
    /// The lang query value comes from ResolveManagedContentLanguage, so the portal opens in the
    /// managed content language.
    /// </summary>
    public string SupportPortalUrl => SupportPortalBaseUrl + "?lang=" + ResolveManagedContentLanguage();

    public string AppVersionText => ResolveAppVersion();

    /// <summary>
    /// Only connect, disconnect and toggle are kept; any other value is dropped. The action waits
    /// for the next sign-in or verification.
    /// </summary>
    public void QueueQuickAction(string action)
    {
        var normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
        // Case and surrounding spaces are normalized, so " Connect " queues "connect". An unknown
        // action also clears any action that was queued before.
        _pendingQuickAction = normalized is "connect" or "disconnect" or "toggle" ? normalized : null;
    }

    /// <summary>
    /// Runs the queued action once. It yields first, so the sign-in that calls it has cleared
    /// IsBusy, which connect and disconnect check, before the action starts.
    /// </summary>
    private async void ExecutePendingQuickAction()
    {
        // The field is cleared before the awaits, so a second call made while this one runs finds
        // nothing to do.
        var action = _pendingQuickAction;
        _pendingQuickAction = null;
        if (action is null)
        {
            return;
        }

        await Task.Yield();
        // Any value other than connect and disconnect can only be toggle, since QueueQuickAction
        // keeps no other values.
        await (action switch
        {
            "connect" => ConnectAsync(),
            "disconnect" => DisconnectAsync(),
            _ => ToggleConnectionAsync()
        });
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A change in the busy state also changes whether the OTP resend is possible and what
            // its button says, and refreshes the enabled state of every command.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanResendOtp));
                OnPropertyChanged(nameof(ResendOtpButtonText));
                RaiseCommandStates();
            }
        }
    }

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

    public bool IsLoginPasswordVisible
    {
        get => _isLoginPasswordVisible;
        set => SetField(ref _isLoginPasswordVisible, value);
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            // Signing in or out changes which empty-state texts apply, so all six are raised
            // together with the command states.
            if (SetField(ref _isAuthenticated, value))
            {
                OnPropertyChanged(nameof(SupportEmptyStateTitle));
                OnPropertyChanged(nameof(SupportEmptyStateMessage));
                OnPropertyChanged(nameof(ProfileNotificationsEmptyTitle));
                OnPropertyChanged(nameof(ProfileNotificationsEmptyMessage));
                OnPropertyChanged(nameof(ProfileAnnouncementsEmptyTitle));
                OnPropertyChanged(nameof(ProfileAnnouncementsEmptyMessage));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Only the password reset command depends on this flag, so only that command is refreshed.
    /// </summary>
    public bool IsPasswordResetEnabled
    {
        get => _isPasswordResetEnabled;
        private set
        {
            if (SetField(ref _isPasswordResetEnabled, value))
            {
                SendPasswordResetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSupportCenterVisible
    {
        get => _isSupportCenterVisible;
        private set => SetField(ref _isSupportCenterVisible, value);
    }

    public bool IsSupportCenterMaintenanceMode
    {
        get => _isSupportCenterMaintenanceMode;
        private set => SetField(ref _isSupportCenterMaintenanceMode, value);
    }

    public string SupportCenterMaintenanceMessage
    {
        get => _supportCenterMaintenanceMessage;
        private set => SetField(ref _supportCenterMaintenanceMessage, value);
    }

    public string CurrentPage
    {
        get => _currentPage;
        private set => SetField(ref _currentPage, value);
    }

    public bool HasServers
    {
        get => _hasServers;
        private set => SetField(ref _hasServers, value);
    }

    public bool IsServerFilterEmpty
    {
        get => _isServerFilterEmpty;
        private set => SetField(ref _isServerFilterEmpty, value);
    }

    public string ServerSearchText
    {
        get => _serverSearchText;
        set
        {
            // Every actual change reapplies the server filter; setting the same text again does
            // not.
            if (SetField(ref _serverSearchText, value))
            {
                ApplyServerFilter();
            }
        }
    }

    public string ServerFilterMode
    {
        get => _serverFilterMode;
        set
        {
            // Same rule as the search text: a changed mode reapplies the filter at once.
            if (SetField(ref _serverFilterMode, value))
            {
                ApplyServerFilter();
            }
        }
    }

    public ServerModel? SelectedServer
    {
        get => _selectedServer;
        set
        {
            if (SetField(ref _selectedServer, value))
            {
                OnPropertyChanged(nameof(SelectedServerName));
            }
        }
    }

    public string SelectedProtocol
    {
        get => _selectedProtocol;
        set => SetField(ref _selectedProtocol, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // The button label and the command states depend on the connection state, so both are
            // refreshed here.
            if (SetField(ref _isConnected, value))
            {
                OnPropertyChanged(nameof(ConnectionButtonText));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// The setter only stores the setting; changing it does not touch the firewall.
    /// </summary>
    public bool KillSwitchEnabled
    {
        get => _killSwitchEnabled;
        set => SetField(ref _killSwitchEnabled, value);
    }

    public bool AutoReconnectEnabled
    {
        get => _autoReconnectEnabled;
        set => SetField(ref _autoReconnectEnabled, value);
    }

    public bool ShowPopupNotifications
    {
        get => _showPopupNotifications;
        set => SetField(ref _showPopupNotifications, value);
    }

    /// <summary>
    /// The setter is private, so bindings can display the value but cannot change it.
    /// </summary>
    public bool SplitTunnelingEnabled
    {
        get => _splitTunnelingEnabled;
        private set => SetField(ref _splitTunnelingEnabled, value);
    }

    /// <summary>
    /// Live statistics have private setters, so only the view model itself changes them.
    /// </summary>
    public long BytesIn
    {
        get => _bytesIn;
        private set => SetField(ref _bytesIn, value);
    }

    public long BytesOut
    {
        get => _bytesOut;
        private set => SetField(ref _bytesOut, value);
    }

    public int PingMs
    {
        get => _pingMs;
        private set => SetField(ref _pingMs, value);
    }

    public int JitterMs
    {
        get => _jitterMs;
        private set => SetField(ref _jitterMs, value);
    }

    public double PacketLossPercent
    {
        get => _packetLossPercent;
        private set => SetField(ref _packetLossPercent, value);
    }

    /// <summary>
    /// Starts as "00:00:00" in hours, minutes and seconds.
    /// </summary>
    public string ConnectionDurationText
    {
        get => _connectionDurationText;
        private set => SetField(ref _connectionDurationText, value);
    }

    public string DownloadRateText
    {
        get => _downloadRateText;
        private set => SetField(ref _downloadRateText, value);
    }

    public string UploadRateText
    {
        get => _uploadRateText;
        private set => SetField(ref _uploadRateText, value);
    }

    public string ConnectedCountryText
    {
        get => _connectedCountryText;
        private set => SetField(ref _connectedCountryText, value);
    }

    public string ConnectedServerIpText
    {
        get => _connectedServerIpText;
        private set => SetField(ref _connectedServerIpText, value);
    }

    public bool IsSpeedTestRunning
    {
        get => _isSpeedTestRunning;
        private set
        {
            // Only RunSpeedTestCommand depends on this flag, so only that command is refreshed.
            if (SetField(ref _isSpeedTestRunning, value))
            {
                RunSpeedTestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SpeedTestStatusText
    {
        get => _speedTestStatusText;
        private set => SetField(ref _speedTestStatusText, value);
    }

    /// <summary>
    /// The speed test texts start as placeholders, "N/A" for measurements and "-" for the address
    /// and country, and have private setters.
    /// </summary>
    public string SpeedTestPingText
    {
        get => _speedTestPingText;
        private set => SetField(ref _speedTestPingText, value);
    }

    public string SpeedTestJitterText
    {
        get => _speedTestJitterText;
        private set => SetField(ref _speedTestJitterText, value);
    }

    public string SpeedTestDownloadText
    {
        get => _speedTestDownloadText;
        private set => SetField(ref _speedTestDownloadText, value);
    }

    public string SpeedTestUploadText
    {
        get => _speedTestUploadText;
        private set => SetField(ref _speedTestUploadText, value);
    }

    public string SpeedTestGaugeText
    {
        get => _speedTestGaugeText;
        private set => SetField(ref _speedTestGaugeText, value);
    }

    public string SpeedTestPeakText
    {
        get => _speedTestPeakText;
        private set => SetField(ref _speedTestPeakText, value);
    }

    public string SpeedTestPublicIpText
    {
        get => _speedTestPublicIpText;
        private set => SetField(ref _speedTestPublicIpText, value);
    }

    public string SpeedTestCountryText
    {
        get => _speedTestCountryText;
        private set => SetField(ref _speedTestCountryText, value);
    }

    public string SpeedTestCountryFlagUrl
    {
        get => _speedTestCountryFlagUrl;
        private set => SetField(ref _speedTestCountryFlagUrl, value);
    }

    public string SpeedTestTestedAtText
    {
        get => _speedTestTestedAtText;
        private set => SetField(ref _speedTestTestedAtText, value);
    }

    public string ProfilePlanName
    {
        get => _profilePlanName;
        private set => SetField(ref _profilePlanName, value);
    }

    /// <summary>
    /// Used as the days left when _profileCurrentDaysLeft is null.
    /// </summary>
    public int ProfileDaysLeft
    {
        get => _profileDaysLeft;
        private set => SetField(ref _profileDaysLeft, value);
    }

    public string ProfileSubscriptionStatus
    {
        get => _profileSubscriptionStatus;
        private set => SetField(ref _profileSubscriptionStatus, value);
    }

    public bool IsProfileSubscriptionLoading
    {
        get => _isProfileSubscriptionLoading;
        private set
        {
            if (SetField(ref _isProfileSubscriptionLoading, value))
            {
                // Disables the subscription refresh while a load runs, so it cannot start a second
                // overlapping load.
                RefreshSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSubscriptionCancellationInProgress
    {
        get => _isSubscriptionCancellationInProgress;
        private set
        {
            if (SetField(ref _isSubscriptionCancellationInProgress, value))
            {
                // Keeps the confirm button disabled while a cancellation is in progress.
                ConfirmCancelSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ProfilePaymentsStatus
    {
        get => _profilePaymentsStatus;
        private set => SetField(ref _profilePaymentsStatus, value);
    }

    public bool IsProfilePaymentsLoading
    {
        get => _isProfilePaymentsLoading;
        private set
        {
            if (SetField(ref _isProfilePaymentsLoading, value))
            {
                // IsProfilePaymentsEmpty depends on the loading flag as well as the count, so it
                // is raised together with the command.
                OnPropertyChanged(nameof(IsProfilePaymentsEmpty));
                RefreshPaymentsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ProfileNotificationsStatus
    {
        get => _profileNotificationsStatus;
        private set
        {
            // The notifications empty message depends on this status text, so it is raised with
            // it.
            if (SetField(ref _profileNotificationsStatus, value))
            {
                OnPropertyChanged(nameof(ProfileNotificationsEmptyMessage));
            }
        }
    }

    public bool IsProfileNotificationsLoading
    {
        get => _isProfileNotificationsLoading;
        private set
        {
            if (SetField(ref _isProfileNotificationsLoading, value))
            {
                // Both refresh and mark-all-read depend on the loading flag, so both are
                // refreshed.
                RefreshNotificationsCommand.RaiseCanExecuteChanged();
                MarkAllNotificationsReadCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int ProfileUnreadNotificationsCount
    {
        get => _profileUnreadNotificationsCount;
        private set => SetField(ref _profileUnreadNotificationsCount, value);
    }

    public string ProfileAnnouncementsStatus
    {
        get => _profileAnnouncementsStatus;
        private set
        {
            if (SetField(ref _profileAnnouncementsStatus, value))
            {
                // Same coupling as the notifications status: the announcements empty message is
                // raised with this text.
                OnPropertyChanged(nameof(ProfileAnnouncementsEmptyMessage));
            }
        }
    }

    public bool IsProfileAnnouncementsLoading
    {
        get => _isProfileAnnouncementsLoading;
        private set
        {
            if (SetField(ref _isProfileAnnouncementsLoading, value))
            {
                RefreshAnnouncementsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ProfileDevicesStatus
    {
        get => _profileDevicesStatus;
        private set => SetField(ref _profileDevicesStatus, value);
    }

    public bool IsProfileDevicesLoading
    {
        get => _isProfileDevicesLoading;
        private set
        {
            if (SetField(ref _isProfileDevicesLoading, value))
            {
                // LogoutDeviceCommand depends on both this flag and IsRevokingOtherDevices, so
                // both setters refresh it.
                RefreshConnectedDevicesCommand.RaiseCanExecuteChanged();
                LogoutDeviceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRevokingOtherDevices
    {
        get => _isRevokingOtherDevices;
        private set
        {
            if (SetField(ref _isRevokingOtherDevices, value))
            {
                LogoutOtherDevicesCommand.RaiseCanExecuteChanged();
                LogoutDeviceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ProfilePaymentCenterStatus
    {
        get => _profilePaymentCenterStatus;
        private set => SetField(ref _profilePaymentCenterStatus, value);
    }

    public bool IsProfilePaymentCheckoutLaunching
    {
        get => _isProfilePaymentCheckoutLaunching;
        private set
        {
            if (SetField(ref _isProfilePaymentCheckoutLaunching, value))
            {
                // Keeps the continue button disabled while a checkout is being launched.
                ContinuePaymentCenterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsProfilePaymentStatusSyncing
    {
        get => _isProfilePaymentStatusSyncing;
        // No command depends on this flag; only its own binding is notified.
        private set => SetField(ref _isProfilePaymentStatusSyncing, value);
    }

    public string CouponCode
    {
        get => _couponCode;
        set => SetField(ref _couponCode, value);
    }

    public string CouponStatusMessage
    {
        get => _couponStatusMessage;
        private set => SetField(ref _couponStatusMessage, value);
    }

    public bool IsCouponChecking
    {
        get => _isCouponChecking;
        private set
        {
            if (SetField(ref _isCouponChecking, value))
            {
                // Both coupon commands depend on the checking flag, so both are refreshed.
                ApplyCouponCommand.RaiseCanExecuteChanged();
                CheckCouponCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string CurrentPassword
    {
        get => _currentPassword;
        set => SetField(ref _currentPassword, value);
    }

    public string NewPassword
    {
        get => _newPassword;
        set => SetField(ref _newPassword, value);
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set => SetField(ref _confirmPassword, value);
    }

    public bool IsChangingPassword
    {
        get => _isChangingPassword;
        private set
        {
            if (SetField(ref _isChangingPassword, value))
            {
                // Disables the password submit while a change is being made.
                SubmitPasswordChangeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SupportStatusFilter
    {
        get => _supportStatusFilter;
        set
        {
            if (SetField(ref _supportStatusFilter, value))
            {
                // Refresh runs first so the view's filter is reapplied; IsEmpty and the
                // empty-state texts raised after it then reflect the new filter.
                SupportTicketsView.Refresh();
                OnPropertyChanged(nameof(IsSupportTicketsEmpty));
                OnPropertyChanged(nameof(SupportEmptyStateTitle));
                OnPropertyChanged(nameof(SupportEmptyStateMessage));
            }
        }
    }

    public string SupportTicketsStatus
    {
        get => _supportTicketsStatus;
        private set => SetField(ref _supportTicketsStatus, value);
    }

    public bool IsSupportTicketsLoading
    {
        get => _isSupportTicketsLoading;
        private set
        {
            if (SetField(ref _isSupportTicketsLoading, value))
            {
                // Disables the tickets refresh while a load runs.
                RefreshSupportTicketsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public SupportTicket? SelectedSupportTicket
    {
        get => _selectedSupportTicket;
        private set
        {
            if (SetField(ref _selectedSupportTicket, value))
            {
                // Close availability depends on the selected ticket, so both the derived flag and
                // the close command are refreshed.
                OnPropertyChanged(nameof(CanCloseSelectedSupportTicket));
                CloseSupportTicketCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public ObservableCollection<SupportMessage>? SelectedTicketMessages
    {
        get => _selectedTicketMessages;
        private set => SetField(ref _selectedTicketMessages, value);
    }

    public string NewTicketSubject
    {
        get => _newTicketSubject;
        set => SetField(ref _newTicketSubject, value);
    }

    public string NewTicketMessage
    {
        get => _newTicketMessage;
        set => SetField(ref _newTicketMessage, value);
    }

    public string NewTicketCategory
    {
        get => _newTicketCategory;
        set => SetField(ref _newTicketCategory, value);
    }

    public string NewTicketPriority
    {
        get => _newTicketPriority;
        set => SetField(ref _newTicketPriority, value);
    }

    public string NewTicketAttachmentPath
    {
        get => _newTicketAttachmentPath;
        private set
        {
            if (SetField(ref _newTicketAttachmentPath, value))
            {
                // Raising the preview name makes the binding read the image again from the new
                // path.
                OnPropertyChanged(nameof(NewTicketAttachmentPreview));
            }
        }
    }

    public string SupportTicketSubmitStatus
    {
        get => _supportTicketSubmitStatus;
        private set => SetField(ref _supportTicketSubmitStatus, value);
    }

    public bool IsSubmittingSupportTicket
    {
        get => _isSubmittingSupportTicket;
        private set
        {
            if (SetField(ref _isSubmittingSupportTicket, value))
            {
                // Disables the ticket submit while a submission runs.
                SubmitSupportTicketCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string NewReplyMessage
    {
        get => _newReplyMessage;
        set => SetField(ref _newReplyMessage, value);
    }

    public string NewReplyAttachmentPath
    {
        get => _newReplyAttachmentPath;
        private set
        {
            if (SetField(ref _newReplyAttachmentPath, value))
            {
                // Same as the new ticket path: the reply preview is reloaded from the new path.
                OnPropertyChanged(nameof(NewReplyAttachmentPreview));
            }
        }
    }

    public string ReplySubmitStatus
    {
        get => _replySubmitStatus;
        private set => SetField(ref _replySubmitStatus, value);
    }

    public bool IsSubmittingReply
    {
        get => _isSubmittingReply;
        private set
        {
            if (SetField(ref _isSubmittingReply, value))
            {
                SubmitReplyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsClosingSupportTicket
    {
        get => _isClosingSupportTicket;
        private set
        {
            if (SetField(ref _isClosingSupportTicket, value))
            {
                // CloseSupportTicketCommand is refreshed from both this flag and the
                // SelectedSupportTicket setter.
                CloseSupportTicketCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string FeedbackSubject
    {
        get => _feedbackSubject;
        set => SetField(ref _feedbackSubject, value);
    }

    public string FeedbackMessage
    {
        get => _feedbackMessage;
        set => SetField(ref _feedbackMessage, value);
    }

    public int FeedbackRating
    {
        get => _feedbackRating;
        // Starts at 0; the setter stores any int it is given.
        set => SetField(ref _feedbackRating, value);
    }

    public string FeedbackAttachmentPath
    {
        get => _feedbackAttachmentPath;
        private set
        {
            if (SetField(ref _feedbackAttachmentPath, value))
            {
                // Same as the other attachment paths: the feedback preview is reloaded from the
                // new path.
                OnPropertyChanged(nameof(FeedbackAttachmentPreview));
            }
        }
    }

    public string FeedbackSubmitStatus
    {
        get => _feedbackSubmitStatus;
        private set => SetField(ref _feedbackSubmitStatus, value);
    }

    public bool IsSubmittingFeedback
    {
        get => _isSubmittingFeedback;
        private set
        {
            if (SetField(ref _isSubmittingFeedback, value))
            {
                // Disables the feedback submit while a submission runs.
                SubmitFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The managed page texts start empty and have private setters.
    /// </summary>
    public string AboutDescription
    {
        get => _aboutDescription;
        private set => SetField(ref _aboutDescription, value);
    }

    public string AboutLogoUrl
    {
        get => _aboutLogoUrl;
        private set => SetField(ref _aboutLogoUrl, value);
    }

    public string PrivacyPolicyTitle
    {
        get => _privacyPolicyTitle;
        private set => SetField(ref _privacyPolicyTitle, value);
    }

    public string PrivacyPolicyBody
    {
        get => _privacyPolicyBody;
        private set => SetField(ref _privacyPolicyBody, value);
    }

    public string ConfidentialityPolicyTitle
    {
        get => _confidentialityPolicyTitle;
        private set => SetField(ref _confidentialityPolicyTitle, value);
    }

    public string ConfidentialityPolicyBody
    {
        get => _confidentialityPolicyBody;
        private set => SetField(ref _confidentialityPolicyBody, value);
    }

    public string ManagedContentStatus
    {
        get => _managedContentStatus;
        private set => SetField(ref _managedContentStatus, value);
    }

    public bool IsManagedContentLoading
    {
        get => _isManagedContentLoading;
        // Notifies only its own name; no command is refreshed when the loading state changes.
        private set => SetField(ref _isManagedContentLoading, value);
    }
}
