/*
 * Handles the profile payment center, language switching, page navigation, server list filtering
 * and selection, and VPN disconnection for the main view model. Payment methods are fetched from
 * the API or taken from a built-in catalog, filtered to desktop gateways, and given default
 * labels, descriptions and accent colors from key-based lookup tables; the selection lives in
 * SelectedProfilePaymentGateway, mirrored by each option's IsSelected flag. A direct-billing
 * intent is polled until it reaches a final status, and on success the subscription and payment
 * data are reloaded. Navigating to a page starts that page's data loads without waiting for them.
 * Choosing a different server while connected first asks the user, then disconnects, then applies
 * the selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Polls the intent up to 12 times, 5 seconds apart, so the run lasts about a minute plus
        /// request time. Success, failure and cancellation statuses end the loop at once. Any other
        /// status shows a counter message such as "Checking PayPal payment status (3/12)...".
        /// </summary>
        private async Task MonitorDirectBillingIntentAsync(string paymentIntentId, string gatewayLabel)
        {
            // A blank id returns before the syncing flag is set, so the flag is never touched in
            // that case.
            if (string.IsNullOrWhiteSpace(paymentIntentId))
            {
                return;
            }

            // The flag is set before the try so that the finally block clears it on every exit
            // path, including exceptions from the sync call.
            IsProfilePaymentStatusSyncing = true;
            try
            {
                var attempts = 12;
                for (var attempt = 1; attempt <= attempts; attempt++)
                {
                    // The wait comes before each request, so the first check happens 5 seconds
                    // after polling starts rather than immediately.
                    await Task.Delay(TimeSpan.FromSeconds(5));

                    // Each request gets its own 20-second token. If the call throws on timeout,
                    // the catch below ends the whole polling run instead of moving on to the next
                    // attempt.
                    using var syncCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var syncResult = await _apiClient.SyncDirectBillingIntentAsync(paymentIntentId, syncCts.Token);

                    // A null status becomes empty, and trimming plus lowercasing lets values like
                    // " Succeeded " match the patterns below.
                    var normalizedStatus = (syncResult.Status ?? string.Empty).Trim().ToLowerInvariant();
                    if (normalizedStatus is "success" or "succeeded")
                    {
                        ProfilePaymentCenterStatus = $"{gatewayLabel} payment confirmed successfully.";
                        StatusMessage = gatewayLabel + " payment completed.";
                        // Subscription data is reloaded first and payment history second, both
                        // forced, so the screens reflect the new purchase.
                        await EnsureSubscriptionPageDataLoadedAsync(true);
                        await EnsurePaymentsLoadedAsync(forceRefresh: true);
                        return;
                    }

                    if (normalizedStatus is "failed" or "failure" or "error")
                    {
                        ProfilePaymentCenterStatus = $"{gatewayLabel} payment failed. Please try again.";
                        return;
                    }

                    // requires_payment_method is grouped with cancellation, so it ends polling
                    // with the canceled message.
                    if (normalizedStatus is "canceled" or "cancelled" or "cancel" or "requires_payment_method")
                    {
                        ProfilePaymentCenterStatus = $"{gatewayLabel} payment canceled.";
                        return;
                    }

                    // requires_action counts only when a next-action URL is present; without one
                    // it falls through to the counter message. The continue skips that counter
                    // message, so the browser notice stays visible until the next poll.
                    if (!string.IsNullOrWhiteSpace(syncResult.NextActionUrl) && normalizedStatus == "requires_action")
                    {
                        ProfilePaymentCenterStatus = $"{gatewayLabel} requires additional confirmation in browser.";
                        continue;
                    }

                    ProfilePaymentCenterStatus = $"Checking {gatewayLabel} payment status ({attempt}/{attempts})...";
                }

                // Reached only after all 12 attempts return a non-final status. The user gets a
                // neutral message rather than an error.
                ProfilePaymentCenterStatus = $"{gatewayLabel} payment is still processing. You can check Payment History shortly.";
            }
            catch (Exception ex)
            {
                // Any exception, a timeout included, replaces the status line with a friendly
                // message and stops polling.
                ProfilePaymentCenterStatus = BuildFriendlyError(ex);
            }
            finally
            {
                IsProfilePaymentStatusSyncing = false;
            }
        }

        /// <summary>
        /// Turns a raw status into a display label. Failure aliases collapse to "failed" and cancel
        /// spellings to "canceled", while "success" and "succeeded" stay distinct. Unlisted values
        /// pass through lowercased, for example " PENDING " becomes "pending", and null or blank
        /// input becomes "unknown".
        /// </summary>
        private static string NormalizePaymentStatusLabel(string status)
        {
            var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return "unknown";
            }

            return normalized switch
            {
                "requires_payment_method" => "requires payment method",
                "requires_action" => "requires action",
                "processing" => "processing",
                "succeeded" => "succeeded",
                "success" => "success",
                "failed" => "failed",
                "failure" => "failed",
                "error" => "failed",
                "cancel" => "canceled",
                "canceled" => "canceled",
                "cancelled" => "canceled",
                "refunded" => "refunded",
                _ => normalized
            };
        }

        /// <summary>
        /// Picks a plan in this order: the explicitly selected plan id, if it still exists in
        /// ProfilePlans; the current plan; the first plan priced above zero; the first plan of any
        /// kind; null when the list is empty. A stale selected id simply falls through to the next
        /// rule.
        /// </summary>
        private ProfileSubscriptionPlan? ResolvePaymentCenterPlan()
        {
            if (_selectedProfilePaymentPlanId.HasValue)
            {
                var selected = ProfilePlans.FirstOrDefault(plan => plan.Id == _selectedProfilePaymentPlanId.Value);
                if (selected is not null)
                {
                    return selected;
                }
            }

            var current = ProfilePlans.FirstOrDefault(plan => plan.IsCurrent);
            if (current is not null)
            {
                return current;
            }

            var firstPaid = ProfilePlans.FirstOrDefault(plan => plan.Price > decimal.Zero);
            if (firstPaid is not null)
            {
                return firstPaid;
            }

            return ProfilePlans.FirstOrDefault();
        }

        /// <summary>
        /// Matches the selected gateway key against the loaded methods ignoring case. Returns null
        /// when no gateway is chosen or the key is not in the list.
        /// </summary>
        private ProfilePaymentMethodOption? ResolveSelectedPaymentMethod()
        {
            var gateway = SelectedProfilePaymentGateway?.Trim().ToLowerInvariant() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(gateway))
            {
                return null;
            }

            return ProfilePaymentMethods.FirstOrDefault(item => string.Equals(item.Key, gateway, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Marks as selected only the options whose key equals the normalized key, and a blank key
        /// clears every option. SelectedProfilePaymentGateway is left unchanged, so callers keep
        /// the two in step themselves.
        /// </summary>
        private void UpdateProfilePaymentMethodSelection(string selectedKey)
        {
            var normalized = (selectedKey ?? string.Empty).Trim().ToLowerInvariant();
            foreach (var item in ProfilePaymentMethods)
            {
                item.IsSelected = !string.IsNullOrWhiteSpace(normalized)
                                  && string.Equals(item.Key, normalized, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// UseShellExecute hands the URL to the operating system, which opens it with the default
        /// handler such as the browser. An empty URL throws so the caller's error handling can
        /// report it.
        /// </summary>
        private static void LaunchExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("Checkout URL is empty.");
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Acts as a five-minute cache. The fetch is skipped only when it is not forced, a previous
        /// load succeeded less than 5 minutes ago, and the list is non-empty. For example, a load
        /// at 12:00 is reused at 12:03 but refetched at 12:06, and an empty list is always
        /// refetched.
        /// </summary>
        private async Task EnsurePaymentMethodsLoadedAsync(bool forceRefresh = false)
        {
            if (!IsAuthenticated)
            {
                return;
            }

            // The time is captured before the request, so the cache age counts from the start of
            // the successful fetch.
            var now = DateTimeOffset.UtcNow;
            if (!forceRefresh
                && _profilePaymentMethodsLoadedAt.HasValue
                && now - _profilePaymentMethodsLoadedAt.Value < TimeSpan.FromMinutes(5)
                && ProfilePaymentMethods.Count > 0)
            {
                return;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var methods = await _apiClient.GetBillingMethodsAsync("windows", cts.Token);
                InitializeProfilePaymentMethods(methods);
                // The timestamp is stored only after a successful fetch and rebuild, so a failed
                // call does not start a cache window.
                _profilePaymentMethodsLoadedAt = now;
            }
            catch
            {
                // Keep existing choices when refreshing payment methods fails.
                if (ProfilePaymentMethods.Count == 0)
                {
                    // Only when nothing was loaded before does a failure clear the selection and
                    // show an unavailable message. Otherwise the earlier list is silently kept.
                    ReplaceCollection(ProfilePaymentMethods, Array.Empty<ProfilePaymentMethodOption>());
                    SelectedProfilePaymentGateway = string.Empty;
                    ProfilePaymentCenterStatus = "Payment methods are currently unavailable. Please refresh.";
                }
            }
        }

        /// <summary>
        /// Rebuilds the method list from the given source, or from the built-in catalog when none
        /// is passed. It drops mobile-only gateways, disabled items and items with blank keys, and
        /// lowercases keys in place on the incoming objects. Empty label, description or accent
        /// fields are filled from the lookup tables. The previous selection is kept by key, with
        /// "card" as the default when nothing was selected.
        /// </summary>
        private void InitializeProfilePaymentMethods(IEnumerable<ProfilePaymentMethodOption>? source = null)
        {
            var normalizedSelectedGateway = string.IsNullOrWhiteSpace(SelectedProfilePaymentGateway)
                ? "card"
                : SelectedProfilePaymentGateway;

            // The collection is cleared and refilled in place rather than replaced, so bindings to
            // the same collection instance keep working.
            ProfilePaymentMethods.Clear();
            var enabledSource = source ?? BuildDesktopPaymentMethodCatalog();
            foreach (var item in enabledSource)
            {
                if (IsMobileOnlyProfileGateway(item.Key))
                {
                    continue;
                }

                if (!item.IsEnabled || string.IsNullOrWhiteSpace(item.Key))
                {
                    continue;
                }

                // Normalizing the key here means SelectedProfilePaymentGateway, when assigned from
                // an item below, is always lowercase.
                item.Key = item.Key.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(item.Label))
                {
                    item.Label = ResolvePaymentGatewayLabel(item.Key);
                }

                if (string.IsNullOrWhiteSpace(item.Description))
                {
                    item.Description = ResolvePaymentGatewayDescription(item.Key);
                }

                if (string.IsNullOrWhiteSpace(item.AccentColorHex))
                {
                    item.AccentColorHex = ResolvePaymentGatewayAccent(item.Key);
                }

                item.IsSelected = string.Equals(item.Key, normalizedSelectedGateway, StringComparison.OrdinalIgnoreCase);
                ProfilePaymentMethods.Add(item);
            }

            var hasSelection = ProfilePaymentMethods.Any(item => item.IsSelected);
            // If the previous gateway is not offered any more, for example "paypal" missing from
            // the server list, the first remaining method becomes selected and current. An empty
            // list clears the gateway and shows the admin notice instead.
            if (!hasSelection && ProfilePaymentMethods.Count > 0)
            {
                ProfilePaymentMethods[0].IsSelected = true;
                SelectedProfilePaymentGateway = ProfilePaymentMethods[0].Key;
            }
            else if (ProfilePaymentMethods.Count == 0)
            {
                SelectedProfilePaymentGateway = string.Empty;
                ProfilePaymentCenterStatus = "No payment methods are currently enabled by admin.";
            }

            // The derived selected-method properties depend on this collection and on the
            // selection, so they are refreshed together after every rebuild.
            OnPropertyChanged(nameof(ProfilePaymentMethods));
            OnPropertyChanged(nameof(HasProfilePaymentMethods));
            OnPropertyChanged(nameof(SelectedProfilePaymentMethodLabel));
            OnPropertyChanged(nameof(SelectedProfilePaymentMethodDescription));
            OnPropertyChanged(nameof(SelectedProfilePaymentMethodLogoUrl));
            OnPropertyChanged(nameof(SelectedProfilePaymentMethodAccentColorHex));
            OnPropertyChanged(nameof(HasSelectedProfilePaymentMethod));
            OnPropertyChanged(nameof(PaymentCenterContinueButtonText));
        }

        /// <summary>
        /// Returns true only for a non-blank gateway that matches a loaded method ignoring case and
        /// whose IsEnabled flag is still set.
        /// </summary>
        private bool IsGatewayAvailableInProfileMethods(string gateway)
        {
            if (string.IsNullOrWhiteSpace(gateway))
            {
                return false;
            }

            var normalized = gateway.Trim().ToLowerInvariant();
            return ProfilePaymentMethods.Any(item =>
                string.Equals(item.Key, normalized, StringComparison.OrdinalIgnoreCase)
                && item.IsEnabled);
        }

        /// <summary>
        /// Built-in fallback list of seven desktop gateways. Because it is an iterator, each
        /// enumeration creates new option objects, so edits made to them during initialization
        /// never carry over to the next call.
        /// </summary>
        private static IEnumerable<ProfilePaymentMethodOption> BuildDesktopPaymentMethodCatalog()
        {
            yield return new ProfilePaymentMethodOption
            {
                Key = "card",
                Label = "Pay with Card",
                Description = "Fast checkout with secure card processing.",
                AccentColorHex = ResolvePaymentGatewayAccent("card")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "paypal",
                Label = "PayPal",
                Description = "Approve securely in your PayPal account.",
                AccentColorHex = ResolvePaymentGatewayAccent("paypal")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "stripe",
                Label = "Stripe",
                Description = "Use Stripe-hosted secure payment flow.",
                AccentColorHex = ResolvePaymentGatewayAccent("stripe")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "alipay",
                Label = "Alipay",
                Description = "Complete checkout in your Alipay app.",
                AccentColorHex = ResolvePaymentGatewayAccent("alipay")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "wechat_pay",
                Label = "WeChat Pay",
                Description = "Complete payment in WeChat Pay.",
                AccentColorHex = ResolvePaymentGatewayAccent("wechat_pay")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "crypto",
                Label = "Crypto",
                Description = "Submit a crypto payment reference for review.",
                AccentColorHex = ResolvePaymentGatewayAccent("crypto")
            };
            yield return new ProfilePaymentMethodOption
            {
                Key = "manual_bank_transfer",
                Label = "Bank Transfer",
                Description = "Submit transfer details for manual confirmation.",
                AccentColorHex = ResolvePaymentGatewayAccent("manual_bank_transfer")
            };
        }

        /// <summary>
        /// These app-store and mobile wallet keys are filtered out of the desktop list, even though
        /// the label, accent and description tables still handle them.
        /// </summary>
        private static bool IsMobileOnlyProfileGateway(string gateway)
        {
            if (string.IsNullOrWhiteSpace(gateway))
            {
                return false;
            }

            var normalized = gateway.Trim().ToLowerInvariant();
            return normalized == "apple_pay"
                || normalized == "google_play"
                || normalized == "amazon"
                || normalized == "amazon_iap"
                || normalized == "amazon_appstore";
        }

        /// <summary>
        /// Unknown keys fall back to the generic label "Payment". All three Amazon keys share one
        /// label.
        /// </summary>
        private static string ResolvePaymentGatewayLabel(string gateway)
        {
            return gateway.Trim().ToLowerInvariant() switch
            {
                "stripe" => "Stripe",
                "card" => "Pay with Card",
                "apple_pay" => "Apple Pay",
                "alipay" => "Alipay",
                "wechat_pay" => "WeChat Pay",
                "amazon_appstore" => "Amazon Appstore",
                "amazon_iap" => "Amazon Appstore",
                "amazon" => "Amazon Appstore",
                "google_play" => "Google Play",
                "paypal" => "PayPal",
                "crypto" => "Crypto",
                "manual_bank_transfer" => "Bank Transfer",
                _ => "Payment"
            };
        }

        /// <summary>
        /// Returns a hex color per gateway. Stripe and card share one color, and unknown keys get
        /// the same blue as bank transfer.
        /// </summary>
        private static string ResolvePaymentGatewayAccent(string gateway)
        {
            return gateway.Trim().ToLowerInvariant() switch
            {
                "stripe" => "#635BFF",
                "card" => "#635BFF",
                "apple_pay" => "#101828",
                "alipay" => "#1677FF",
                "wechat_pay" => "#07C160",
                "amazon_appstore" => "#FF9900",
                "amazon_iap" => "#FF9900",
                "amazon" => "#FF9900",
                "google_play" => "#34A853",
                "paypal" => "#0070BA",
                "crypto" => "#F7931A",
                "manual_bank_transfer" => "#3B82F6",
                _ => "#3B82F6"
            };
        }

        /// <summary>
        /// Unknown keys get a prompt to choose a method, which doubles as the text shown when
        /// nothing is selected.
        /// </summary>
        private static string ResolvePaymentGatewayDescription(string gateway)
        {
            return gateway.Trim().ToLowerInvariant() switch
            {
                "stripe" => "Use Stripe-hosted secure payment flow.",
                "card" => "Fast checkout with secure card processing.",
                "apple_pay" => "Pay quickly with Apple Pay on supported devices.",
                "paypal" => "Approve securely in your PayPal account.",
                "alipay" => "Complete checkout in your Alipay app.",
                "wechat_pay" => "Complete payment in WeChat Pay.",
                "amazon_appstore" => "Amazon Appstore opens the in-app purchase sheet.",
                "amazon_iap" => "Amazon Appstore opens the in-app purchase sheet.",
                "amazon" => "Amazon Appstore opens the in-app purchase sheet.",
                "google_play" => "Google Play opens the Android billing sheet.",
                "crypto" => "Submit a crypto payment reference for review.",
                "manual_bank_transfer" => "Submit transfer details for manual confirmation.",
                _ => "Choose a payment method to continue."
            };
        }

        /// <summary>
        /// Supplies the continue-button caption for a gateway. Unknown keys fall back to
        /// "Continue".
        /// </summary>
        private static string ResolvePaymentContinueLabel(string gateway)
        {
            return gateway.Trim().ToLowerInvariant() switch
            {
                "stripe" => "Continue with Stripe",
                "card" => "Pay with Card",
                "apple_pay" => "Pay with Apple Pay",
                "alipay" => "Open Alipay",
                "wechat_pay" => "Open WeChat Pay",
                "amazon_appstore" => "Open Amazon Appstore",
                "amazon_iap" => "Open Amazon Appstore",
                "amazon" => "Open Amazon Appstore",
                "google_play" => "Open Google Play",
                "paypal" => "Continue with PayPal",
                "crypto" => "Submit Crypto Request",
                "manual_bank_transfer" => "Submit Bank Request",
                _ => "Continue"
            };
        }

        /// <summary>
        /// Applies each replacement in the dictionary's enumeration order using exact ordinal
        /// matching. A later pass sees the earlier output, so a value that contains another key
        /// gets replaced again. A null or empty template yields an empty string.
        /// </summary>
        private static string ReplaceTokens(string? template, IReadOnlyDictionary<string, string> replacements)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            var output = template;
            foreach (var (key, value) in replacements)
            {
                output = output.Replace(key, value, StringComparison.Ordinal);
            }

            return output;
        }

        /// <summary>
        /// Returns the first positive id among the argument, the selected plan id, and the plans in
        /// list order, or null if none qualifies. Zero and negative ids are skipped, so a planId of
        /// 0 with a selected id of 7 yields 7.
        /// </summary>
        private int? ResolveCouponPlanId(int? planId = null)
        {
            if (planId is > 0)
            {
                return planId.Value;
            }

            if (_selectedProfilePaymentPlanId is > 0)
            {
                return _selectedProfilePaymentPlanId.Value;
            }

            foreach (var plan in ProfilePlans)
            {
                if (plan.Id > 0)
                {
                    return plan.Id;
                }
            }

            return null;
        }

        /// <summary>
        /// User-driven path; unlike startup-style calls, it also reports the new language in the
        /// status bar.
        /// </summary>
        private void SelectLanguage(string? code)
        {
            ApplyLanguage(code, updateStatusMessage: true);
        }

        /// <summary>
        /// An unsupported or blank code exits before anything changes. Otherwise the localization
        /// service switches first, so the getters notified below read the new translations. Those
        /// notifications fire even when the code was already selected.
        /// </summary>
        private void ApplyLanguage(string? code, bool updateStatusMessage)
        {
            var normalized = NormalizeLanguageCode(code);
            if (normalized is null)
            {
                return;
            }

            LocalizationService.Instance.SetLanguage(normalized);

            if (SetField(ref _selectedLanguageCode, normalized))
            {
                OnPropertyChanged(nameof(SelectedLanguageCode));
                OnPropertyChanged(nameof(CurrentLanguageSummaryText));
                OnPropertyChanged(nameof(CurrentLanguageDisplayLabel));
                OnPropertyChanged(nameof(SupportPortalUrl));
            }

            OnPropertyChanged(nameof(ProfileDevicesSummary));
            OnPropertyChanged(nameof(ProfileTotalRegisteredText));
            OnPropertyChanged(nameof(ProfileDevicesConnectedBadgeText));
            OnPropertyChanged(nameof(ProfileSavedDevicesBadgeText));
            OnPropertyChanged(nameof(ProfileDeviceAccessDescription));
            OnPropertyChanged(nameof(PaymentCenterSelectedPlanText));
            OnPropertyChanged(nameof(PaymentCenterContinueButtonText));
            OnPropertyChanged(nameof(PaymentCenterCurrentPlanBadgeText));
            OnPropertyChanged(nameof(PaymentCenterCurrentStatusBadgeText));
            OnPropertyChanged(nameof(PaymentCenterCurrentCycleBadgeText));
            OnPropertyChanged(nameof(PaymentCenterCurrentExpiryBadgeText));
            OnPropertyChanged(nameof(CouponPreviewTitle));
            OnPropertyChanged(nameof(CouponPreviewValue));
            OnPropertyChanged(nameof(CouponPreviewDiscountText));
            OnPropertyChanged(nameof(ProfileNotificationsEmptyTitle));
            OnPropertyChanged(nameof(ProfileNotificationsEmptyMessage));
            OnPropertyChanged(nameof(ProfileAnnouncementsEmptyTitle));
            OnPropertyChanged(nameof(ProfileAnnouncementsEmptyMessage));
            OnPropertyChanged(nameof(IsProfileSubscriptionExpiringSoon));
            OnPropertyChanged(nameof(ProfileSubscriptionExpiryWarningText));
            // An empty property name is the INotifyPropertyChanged convention for "all properties
            // changed", which refreshes bindings not listed above.
            OnPropertyChanged(string.Empty);

            if (updateStatusMessage)
            {
                // Builds the text from the translated word "Language" and the display label, for
                // example "Language: " followed by the label.
                StatusMessage = LocalizationService.Instance.Translate("Language") + ": " + ResolveLanguageDisplay(normalized);
            }
        }

        /// <summary>
        /// Uppercases the code and accepts it only if it exactly matches a supported language code.
        /// For example, "en" becomes "EN" only when "EN" is listed; otherwise the result is null.
        /// </summary>
        private static string? NormalizeLanguageCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            var normalized = code.Trim().ToUpperInvariant();
            return LocalizationService.SupportedLanguages.Any(language => language.Code == normalized)
                ? normalized
                : null;
        }

        /// <summary>
        /// Codes that are not found fall back to the English label.
        /// </summary>
        private static string ResolveLanguageDisplay(string? code)
        {
            var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
            return LocalizationService.SupportedLanguages
                .FirstOrDefault(language => language.Code == normalized)
                ?.DisplayLabel ?? "🇺🇸 English";
        }

        /// <summary>
        /// Despite its name, this only flips the split tunneling flag and reports the new state in
        /// the status bar.
        /// </summary>
        private void OpenSplitTunnelingSettings()
        {
            SplitTunnelingEnabled = !SplitTunnelingEnabled;
            StatusMessage = SplitTunnelingEnabled
                ? "Split tunneling enabled. Detailed app routing setup is coming soon."
                : "Split tunneling disabled.";
        }

        /// <summary>
        /// Normalizes the page name, with blank meaning "home". Each profile page starts its data
        /// loaders as discarded tasks, so navigation never waits on the network, and the payment
        /// center starts its subscription and payment-method loads side by side.
        /// </summary>
        private void SetCurrentPage(string page)
        {
            var normalized = string.IsNullOrWhiteSpace(page) ? "home" : page.Trim().ToLowerInvariant();
            CurrentPage = normalized;

            if (normalized is "profile")
            {
                _ = EnsureProfileSummaryLoadedAsync();
            }
            else if (normalized is "profile-subscription")
            {
                _ = EnsureSubscriptionPageDataLoadedAsync();
            }
            else if (normalized is "profile-cancel-subscription")
            {
                _ = EnsureSubscriptionPageDataLoadedAsync();
            }
            else if (normalized is "profile-payment-center")
            {
                _ = EnsureSubscriptionPageDataLoadedAsync();
                _ = EnsurePaymentMethodsLoadedAsync();
            }
            else if (normalized is "profile-payments")
            {
                _ = EnsurePaymentsLoadedAsync();
            }
            else if (normalized is "profile-notifications")
            {
                _ = EnsureNotificationsLoadedAsync();
            }
            else if (normalized is "profile-announcements")
            {
                _ = EnsureAnnouncementsLoadedAsync();
            }
            else if (normalized is "profile-security")
            {
                _ = EnsureProfileSummaryLoadedAsync();
            }

            // The server list counts as open only on the "servers" page. The change is raised only
            // when the value actually flips.
            var shouldOpenServers = string.Equals(normalized, "servers", StringComparison.Ordinal);
            if (_isServerListOpen != shouldOpenServers)
            {
                _isServerListOpen = shouldOpenServers;
                OnPropertyChanged(nameof(IsServerListOpen));
            }
        }

        /// <summary>
        /// Refresh re-runs FilterServer over every item, after which the view's emptiness drives
        /// the empty-results flag.
        /// </summary>
        private void ApplyServerFilter()
        {
            _serversView.Refresh();
            IsServerFilterEmpty = _serversView.IsEmpty;
        }

        /// <summary>
        /// A server passes when it matches the category first and then the search text. Objects
        /// that are not ServerModel are excluded.
        /// </summary>
        private bool FilterServer(object obj)
        {
            if (obj is not ServerModel server)
            {
                return false;
            }

            // Any mode other than "free" or "premium", such as "all", keeps every category.
            var category = ServerFilterMode.Trim().ToLowerInvariant();
            var categoryMatch = category switch
            {
                "free" => !server.IsPremium,
                "premium" => server.IsPremium,
                _ => true
            };

            if (!categoryMatch)
            {
                return false;
            }

            var search = ServerSearchText.Trim().ToLowerInvariant();
            if (search.Length == 0)
            {
                return true;
            }

            // Name, country, country code, host and IP are joined with spaces, so a search like
            // "de" matches a country code "DE" as well as any name containing it.
            var haystack = string.Join(" ", new[]
            {
                server.Name,
                server.CountryName,
                server.CountryCode,
                server.Host,
                server.IpAddress
            }).ToLowerInvariant();

            // string.Contains with a single string argument compares ordinally; both sides were
            // already lowercased so the match ignores case.
            return haystack.Contains(search);
        }

        /// <summary>
        /// A null server is ignored. When connected or mid-connection and a different server is
        /// chosen, the user must confirm a disconnect first. Reselecting the same server skips the
        /// prompt. A premium server without a premium profile sends the user to the subscription
        /// page instead of selecting it.
        /// </summary>
        private void SelectServer(ServerModel? server)
        {
            if (server is null)
            {
                return;
            }

            // Having no current selection counts as a different server.
            var isDifferentServer = SelectedServer is null || SelectedServer.Id != server.Id;
            if ((IsConnected || _isConnectionTransition) && isDifferentServer)
            {
                var result = MessageBox.Show(
                    "You are currently connected. Disconnect first before switching to another server. Disconnect now?",
                    "Disconnect Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    StatusMessage = "Disconnect first, then select another server.";
                    return;
                }

                // The disconnect-and-select work runs in the background, so this method returns
                // before the switch completes.
                _ = DisconnectAndSelectServerAsync(server);
                return;
            }

            if (server.IsPremium && !IsProfilePremium)
            {
                StatusMessage = "This server requires a premium plan.";
                SetCurrentPage("profile-subscription");
                _ = EnsureSubscriptionPageDataLoadedAsync();
                return;
            }

            SelectedServer = server;
            UpdateConnectedServer(server);
            SetCurrentPage("home");
        }

        /// <summary>
        /// Applies a server choice only after the disconnect has actually taken effect. The premium
        /// check is repeated here because this path skips the one in SelectServer.
        /// </summary>
        private async Task DisconnectAndSelectServerAsync(ServerModel server)
        {
            await DisconnectAsync();
            // DisconnectAsync catches its own errors and returns early while busy, so a still-set
            // IsConnected is the only sign the disconnect did not happen.
            if (IsConnected)
            {
                return;
            }

            if (server.IsPremium && !IsProfilePremium)
            {
                StatusMessage = "This server requires a premium plan.";
                SetCurrentPage("profile-subscription");
                _ = EnsureSubscriptionPageDataLoadedAsync();
                return;
            }

            SelectedServer = server;
            UpdateConnectedServer(server);
            StatusMessage = "Server updated. Tap Connect to start VPN.";
            SetCurrentPage("home");
        }

        /// <summary>
        /// Password character-class checks: an ASCII letter, a digit, and a "special" character
        /// meaning anything that is not an ASCII letter, digit or whitespace. An accented letter
        /// such as "é" therefore counts as special.
        /// </summary>
        private static readonly Regex PasswordHasLetter = new Regex("[A-Za-z]", RegexOptions.Compiled);
        private static readonly Regex PasswordHasNumber = new Regex("\\d", RegexOptions.Compiled);
        private static readonly Regex PasswordHasSpecial = new Regex("[^A-Za-z\\d\\s]", RegexOptions.Compiled);

        /// <summary>
        /// A connection still in progress is cancelled rather than disconnected. While busy, the
        /// call returns without doing anything. Otherwise local timers stop first, then the engine
        /// disconnects and the kill switch is disabled, and finally usage is reported, all sharing
        /// one 10-second token.
        /// </summary>
        private async Task DisconnectAsync()
        {
            if (_isConnectionTransition && !IsConnected)
            {
                await CancelPendingConnectionAsync();
                return;
            }

            if (IsBusy)
            {
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "Disconnecting...";
                StopHeartbeat();
                StopMonitor();
                StopTrafficTimer();
                StopPingTimer();

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _vpnEngine.DisconnectAsync(cts.Token);
                await _vpnEngine.DisableKillSwitchAsync(cts.Token);

                if (_connectionLogId.HasValue)
                {
                    // Session time is truncated to whole seconds, so 95.8 seconds reports 95, and
                    // a missing stopwatch reports 0.
                    var usedSeconds = (int)(_sessionStopwatch?.Elapsed.TotalSeconds ?? 0);
                    await _apiClient.DisconnectAsync(_connectionLogId.Value, BytesIn, BytesOut, usedSeconds, cts.Token);
                }

                // Connection state is reset only after every step succeeded. If any step throws,
                // IsConnected and the log id are left as they were, so a later disconnect can
                // still report the session.
                IsConnected = false;
                StatusMessage = "Disconnected.";
                _connectionLogId = null;
                ResetMetrics();
                StopUiTimer();
            }
            catch (Exception ex)
            {
                StatusMessage = BuildFriendlyError(ex);
            }
            finally
            {
                // Clearing busy in finally lets the next disconnect or connect proceed even after
                // an error.
                IsBusy = false;
            }
        }
    }
}
