/*
 * Runs the support-ticket, feedback, attachment, empty-state, coupon and checkout actions of the
 * main view model. Most async actions follow one pattern: return early on sign-out or a busy flag,
 * validate input into a status string, set the busy flag, call _apiClient under a timeout token,
 * update collections and status text, and clear the flag in finally. Tickets live in
 * SupportTickets and are shown through SupportTicketsView, which is refreshed after every list
 * change, followed by manual notifications for the empty-state properties. Feedback goes through
 * the same ticket-creation call with category "feedback", and the ticket loader drops that
 * category. Checkout runs in stages: a plan is chosen (StartSubscriptionCheckout or
 * OpenPaymentCenter), then a gateway (SelectProfilePaymentMethod), then ContinuePaymentCenterAsync
 * routes to a hosted checkout or a direct wallet intent and starts background status polling.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Fills SupportTickets from the API unless a load is already running or the last successful
    /// load is under 30 seconds old; forceRefresh skips only the age check, not the running-load
    /// check. Example: loaded 20 seconds ago with forceRefresh false returns with no request, while
    /// at 31 seconds a new request is sent.
    /// </summary>
    private async Task EnsureSupportTicketsLoadedAsync(bool forceRefresh)
    {
        // When signed out, the list is emptied so no earlier tickets stay visible, and no request
        // is made.
        if (!IsAuthenticated)
        {
            SupportTickets.Clear();
            SupportTicketsStatus = "Sign in to view support tickets.";
            return;
        }

        // Re-entry guard: a second call during a load returns at once without waiting, so callers
        // cannot assume fresh data when their call completes.
        if (IsSupportTicketsLoading)
        {
            return;
        }

        // _supportTicketsLoadedAt is set only after a successful load below, so a failed load
        // never blocks the next attempt through this cache check.
        if (!forceRefresh && _supportTicketsLoadedAt.HasValue)
        {
            var age = DateTimeOffset.UtcNow - _supportTicketsLoadedAt.Value;
            if (age.TotalSeconds < 30)
            {
                return;
            }
        }

        IsSupportTicketsLoading = true;
        SupportTicketsStatus = "Loading tickets...";

        try
        {
            // Times out after 25 seconds; the resulting exception lands in the catch and becomes
            // the status text.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // Feedback is stored as tickets with category "feedback" (see SubmitFeedbackAsync), so
            // those are removed here; the match trims and ignores case, and a null category counts
            // as empty and is kept.
            var tickets = (await _apiClient.GetSupportTicketsAsync(cts.Token))
                .Where(ticket =>
                {
                    var category = (ticket.Category ?? string.Empty).Trim();
                    return !string.Equals(category, "feedback", StringComparison.OrdinalIgnoreCase);
                })
                .OrderByDescending(ticket => ticket.LastMessageAt ?? ticket.CreatedAt ?? DateTimeOffset.MinValue)
                .ToList();

            // The existing collection is cleared and refilled rather than replaced, so anything
            // holding this instance keeps seeing the current contents.
            SupportTickets.Clear();
            foreach (var ticket in tickets)
            {
                SupportTickets.Add(ticket);
            }
            _supportTicketsLoadedAt = DateTimeOffset.UtcNow;
            SupportTicketsStatus = string.Empty;
            // The view is refreshed and the empty-state properties are raised by hand so bindings
            // re-read them after the list changed.
            SupportTicketsView.Refresh();
            OnPropertyChanged(nameof(IsSupportTicketsEmpty));
            OnPropertyChanged(nameof(SupportEmptyStateTitle));
            OnPropertyChanged(nameof(SupportEmptyStateMessage));
        }
        catch (Exception ex)
        {
            // On failure the tickets already in the list are kept; only the status text and the
            // dependent empty-state bindings are updated.
            SupportTicketsStatus = BuildFriendlyError(ex);
            SupportTicketsView.Refresh();
            OnPropertyChanged(nameof(IsSupportTicketsEmpty));
            OnPropertyChanged(nameof(SupportEmptyStateTitle));
            OnPropertyChanged(nameof(SupportEmptyStateMessage));
        }
        finally
        {
            // Cleared in finally so a failed or timed-out load never leaves the running-load guard
            // stuck on.
            IsSupportTicketsLoading = false;
        }
    }

    /// <summary>
    /// Checks run in order: signed-out or already submitting returns silently, then availability
    /// and maintenance mode, then subject and message lengths, each failure setting
    /// SupportTicketSubmitStatus and returning before any request.
    /// </summary>
    private async Task SubmitSupportTicketAsync()
    {
        if (!IsAuthenticated || IsSubmittingSupportTicket)
        {
            return;
        }

        if (!IsSupportCenterVisible)
        {
            SupportTicketSubmitStatus = LocalizationService.Instance.Translate(
                "Support center is currently unavailable.");
            return;
        }

        if (IsSupportCenterMaintenanceMode)
        {
            SupportTicketSubmitStatus = ResolveSupportMaintenanceMessage();
            return;
        }

        // Lengths are measured after trimming: a subject of "  ab " becomes "ab", length 2, and
        // fails the 3-character minimum.
        var subject = NewTicketSubject?.Trim() ?? string.Empty;
        var message = NewTicketMessage?.Trim() ?? string.Empty;

        if (subject.Length < 3)
        {
            SupportTicketSubmitStatus = "Subject must be at least 3 characters.";
            return;
        }
        if (message.Length < 5)
        {
            SupportTicketSubmitStatus = "Message must be at least 5 characters.";
            return;
        }

        IsSubmittingSupportTicket = true;
        SupportTicketSubmitStatus = "Submitting ticket...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // A blank priority or category falls back to "medium" or "technical", the same values
            // the form is reset to after success.
            var request = new SupportTicketCreateRequest
            {
                Subject = subject,
                Message = message,
                Priority = string.IsNullOrWhiteSpace(NewTicketPriority)
                    ? "medium"
                    : NewTicketPriority.Trim(),
                Category = string.IsNullOrWhiteSpace(NewTicketCategory)
                    ? "technical"
                    : NewTicketCategory.Trim(),
                AttachmentPath = NewTicketAttachmentPath,
                LanguageCode = ResolveManagedContentLanguage()
            };

            // The new ticket goes to index 0 to match the newest-first order without reloading;
            // _supportTicketsLoadedAt is left unchanged.
            var created = await _apiClient.CreateSupportTicketAsync(request, cts.Token);
            SupportTickets.Insert(0, created);
            SupportTicketsStatus = string.Empty;
            SupportTicketSubmitStatus = "Ticket #" + created.DisplayNumber + " created successfully.";
            SupportTicketsView.Refresh();
            OnPropertyChanged(nameof(IsSupportTicketsEmpty));
            OnPropertyChanged(nameof(SupportEmptyStateTitle));
            OnPropertyChanged(nameof(SupportEmptyStateMessage));
            // The form is reset only after success, so on failure the typed subject, message and
            // attachment stay in place for a retry.
            NewTicketSubject = string.Empty;
            NewTicketMessage = string.Empty;
            NewTicketCategory = "technical";
            NewTicketPriority = "medium";
            ClearSupportAttachment();
            OpenSupportCenter();
        }
        catch (Exception ex)
        {
            SupportTicketSubmitStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsSubmittingSupportTicket = false;
        }
    }

    /// <summary>
    /// Sends feedback as a low-priority ticket with category "feedback"; the result is not added to
    /// SupportTickets, and the ticket loader filters that category out.
    /// </summary>
    private async Task SubmitFeedbackAsync()
    {
        if (!IsAuthenticated || IsSubmittingFeedback)
        {
            return;
        }

        // A blank subject becomes "App feedback"; only the message has a minimum length.
        var subject = string.IsNullOrWhiteSpace(FeedbackSubject)
            ? "App feedback"
            : FeedbackSubject.Trim();
        var message = FeedbackMessage?.Trim() ?? string.Empty;

        if (message.Length < 5)
        {
            FeedbackSubmitStatus = "Please write at least 5 characters.";
            return;
        }

        // A rating of zero or below is treated as 5, and other values pass unchanged. Example:
        // rating 0 and message "Great app" produce "Great app\n\nRating: 5/5".
        var rating = FeedbackRating;
        if (rating <= 0)
        {
            rating = 5;
        }

        var feedbackMessage = $"{message}\n\nRating: {rating}/5";

        IsSubmittingFeedback = true;
        FeedbackSubmitStatus = "Sending feedback...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var request = new SupportTicketCreateRequest
            {
                Subject = subject,
                Message = feedbackMessage,
                Priority = "low",
                Category = "feedback",
                AttachmentPath = FeedbackAttachmentPath,
                LanguageCode = ResolveManagedContentLanguage()
            };

            await _apiClient.CreateSupportTicketAsync(request, cts.Token);
            FeedbackSubmitStatus = "Thanks for your feedback. We received your message.";
            // Only the message and attachment are cleared after success; the subject and rating
            // keep their values.
            FeedbackMessage = string.Empty;
            ClearFeedbackAttachment();
        }
        catch (Exception ex)
        {
            FeedbackSubmitStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsSubmittingFeedback = false;
        }
    }

    /// <summary>
    /// Opens a file picker whose first filter lists image types, with an all-files option; the path
    /// is stored only when the dialog returns true, so cancelling keeps the earlier attachment.
    /// </summary>
    private void PickSupportAttachment()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            NewTicketAttachmentPath = dialog.FileName;
        }
    }

    private void ClearSupportAttachment()
    {
        NewTicketAttachmentPath = string.Empty;
    }

    /// <summary>
    /// Posts a reply to SelectedSupportTicket, appends it to the open thread, updates the ticket's
    /// preview and last-activity time, and reopens the ticket locally when it was closed or
    /// resolved.
    /// </summary>
    private async Task SubmitReplyAsync()
    {
        if (!IsAuthenticated || SelectedSupportTicket == null || IsSubmittingReply)
        {
            return;
        }

        if (!IsSupportCenterVisible)
        {
            ReplySubmitStatus = LocalizationService.Instance.Translate(
                "Support center is currently unavailable.");
            return;
        }

        if (IsSupportCenterMaintenanceMode)
        {
            ReplySubmitStatus = ResolveSupportMaintenanceMessage();
            return;
        }

        // A reply needs text or an attachment; whitespace-only text with no attachment is rejected
        // before any request.
        var message = (NewReplyMessage ?? string.Empty).Trim();
        var hasAttachment = !string.IsNullOrWhiteSpace(NewReplyAttachmentPath);

        if (message.Length < 1 && !hasAttachment)
        {
            ReplySubmitStatus = "Please enter a message or attach an image.";
            return;
        }

        // An attachment-only reply sends a single space as its message, so the request never
        // carries an empty message.
        var resolvedMessage = message.Length < 1 && hasAttachment ? " " : message;
        // The status is captured before sending, so the reopen decision uses the status the ticket
        // had when the reply was written.
        var previousStatus = NormalizeTicketStatus(SelectedSupportTicket.Status);

        IsSubmittingReply = true;
        ReplySubmitStatus = "Sending reply...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var request = new SupportMessageCreateRequest
            {
                TicketId = SelectedSupportTicket.Id,
                Message = resolvedMessage,
                AttachmentPath = NewReplyAttachmentPath,
                LanguageCode = ResolveManagedContentLanguage()
            };

            var created = await _apiClient.CreateSupportMessageAsync(request, cts.Token);
            // The null-conditional skips the append when no message list is loaded.
            SelectedTicketMessages?.Add(created);

            ReplySubmitStatus = "Reply sent successfully.";

            // When the saved reply has no visible text but has an attachment, the preview falls
            // back to the translated "Attachment sent." text.
            var previewText = created.Message;
            if (string.IsNullOrWhiteSpace(previewText) && created.HasAttachment)
            {
                previewText = LocalizationService.Instance.Translate("Attachment sent.");
            }

            // Previews longer than 100 characters are cut: a 250-character reply becomes its first
            // 100 characters plus "...", 103 in all.
            SelectedSupportTicket.LastMessagePreview = previewText.Length > 100
                ? previewText.Substring(0, 100) + "..."
                : previewText;
            SelectedSupportTicket.LastMessageAt = created.CreatedAt;

            // If customer replies after close/resolve action, reopen the ticket in UI.
            var wasInactive = previousStatus is "closed" or "resolved";
            if (wasInactive)
            {
                // The status is changed only on the local object; no reopen request is sent from
                // here.
                SelectedSupportTicket.Status = "open";
                ReplySubmitStatus = LocalizationService.Instance.Translate(
                    "Reply sent successfully. Ticket reopened.");

                // Writing the same object back into its slot raises a Replace change on the
                // ObservableCollection, so list controls redraw that row with the new status.
                var index = SupportTickets.IndexOf(SelectedSupportTicket);
                if (index >= 0)
                {
                    SupportTickets[index] = SelectedSupportTicket;
                }

                SupportTicketsView.Refresh();
                // Closing becomes possible again once the ticket is open, so the close command's
                // binding and the command itself are re-evaluated.
                OnPropertyChanged(nameof(CanCloseSelectedSupportTicket));
                CloseSupportTicketCommand.RaiseCanExecuteChanged();
            }

            // Inputs are cleared only after success, so a failed send keeps the text and
            // attachment.
            NewReplyMessage = string.Empty;
            ClearReplyAttachment();
        }
        catch (Exception ex)
        {
            ReplySubmitStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsSubmittingReply = false;
        }
    }

    /// <summary>
    /// A modal Yes/No box asks for confirmation before any request; any answer other than Yes
    /// returns with nothing changed.
    /// </summary>
    private async Task CloseSupportTicketAsync()
    {
        if (!IsAuthenticated || SelectedSupportTicket == null || IsClosingSupportTicket)
        {
            return;
        }

        var confirmTitle = LocalizationService.Instance.Translate("Close ticket");
        var confirmMessage = LocalizationService.Instance.Translate("Are you sure you want to close this ticket?");
        var decision = MessageBox.Show(
            confirmMessage,
            confirmTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (decision != MessageBoxResult.Yes)
        {
            return;
        }

        IsClosingSupportTicket = true;
        ReplySubmitStatus = LocalizationService.Instance.Translate("Closing ticket...");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The server's updated ticket replaces the old object. The list slot is replaced
            // before SelectedSupportTicket is reassigned, because IndexOf has to search for the
            // old instance.
            var updated = await _apiClient.CloseSupportTicketAsync(SelectedSupportTicket.Id, cts.Token);
            var index = SupportTickets.IndexOf(SelectedSupportTicket);
            if (index >= 0)
            {
                SupportTickets[index] = updated;
            }
            SelectedSupportTicket = updated;
            SupportTicketsView.Refresh();
            ReplySubmitStatus = LocalizationService.Instance.Translate("Ticket closed successfully.");
        }
        catch (Exception ex)
        {
            ReplySubmitStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsClosingSupportTicket = false;
        }
    }

    /// <summary>
    /// Same picker and filter as the ticket attachment, but the chosen path goes to the reply
    /// attachment.
    /// </summary>
    private void PickReplyAttachment()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            NewReplyAttachmentPath = dialog.FileName;
        }
    }

    private void ClearReplyAttachment()
    {
        NewReplyAttachmentPath = string.Empty;
    }

    /// <summary>
    /// Same picker and filter again, storing the chosen path as the feedback attachment.
    /// </summary>
    private void PickFeedbackAttachment()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            FeedbackAttachmentPath = dialog.FileName;
        }
    }

    private void ClearFeedbackAttachment()
    {
        FeedbackAttachmentPath = string.Empty;
    }

    /// <summary>
    /// Always assigns a new collection: the fetched messages on success, or an empty one on any
    /// failure, so an earlier thread never lingers and the error is not reported.
    /// </summary>
    private async Task LoadSupportTicketMessagesAsync(int ticketId)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var messages = await _apiClient.GetSupportTicketMessagesAsync(ticketId, cts.Token);
            SelectedTicketMessages = new ObservableCollection<SupportMessage>(messages);
        }
        catch (Exception)
        {
            SelectedTicketMessages = new ObservableCollection<SupportMessage>();
        }
    }

    /// <summary>
    /// Filter predicate for the ticket view: non-ticket items are hidden, a blank filter shows
    /// every ticket, otherwise normalized statuses must match. Example: filter "In Progress" and
    /// status "in-progress" both normalize to "in_progress" and match.
    /// </summary>
    private bool FilterSupportTicket(object item)
    {
        if (item is not SupportTicket ticket)
        {
            return false;
        }

        var normalizedFilter = NormalizeTicketStatus(SupportStatusFilter);
        if (string.IsNullOrWhiteSpace(normalizedFilter))
        {
            return true;
        }

        var normalizedTicketStatus = NormalizeTicketStatus(ticket.Status);
        return string.Equals(
            normalizedTicketStatus,
            normalizedFilter,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, lowercases with invariant culture, and turns spaces and hyphens into underscores;
    /// null or blank gives an empty string. Example: " Resolved " gives "resolved".
    /// </summary>
    private static string NormalizeTicketStatus(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = normalized
            .Replace(' ', '_')
            .Replace('-', '_');
        return normalized;
    }

    /// <summary>
    /// Title keyed on the normalized filter; a blank or unrecognized filter falls back to "No
    /// Tickets Yet".
    /// </summary>
    private string GetSupportEmptyStateTitle()
    {
        if (!IsAuthenticated)
        {
            return "Sign in to view tickets.";
        }

        var filter = NormalizeTicketStatus(SupportStatusFilter);
        if (string.IsNullOrWhiteSpace(filter))
        {
            return "No Tickets Yet";
        }

        return filter switch
        {
            "open" => "All Caught Up!",
            "in_progress" => "No Active Progress",
            "resolved" => "Nothing Resolved Yet",
            "closed" => "No Closed Tickets",
            _ => "No Tickets Yet",
        };
    }

    /// <summary>
    /// Uses the same filter keys as the title, so a title and its message always come from the same
    /// branch.
    /// </summary>
    private string GetSupportEmptyStateMessage()
    {
        if (!IsAuthenticated)
        {
            return "Please sign in to view and create support tickets.";
        }

        var filter = NormalizeTicketStatus(SupportStatusFilter);
        if (string.IsNullOrWhiteSpace(filter))
        {
            return "No tickets found. Create your first support ticket to get help from our team.";
        }

        return filter switch
        {
            "open" => "No open tickets at the moment. All your support requests have been addressed or you haven't created any yet.",
            "in_progress" => "No tickets in progress. All your tickets are either open, resolved, or waiting for your response.",
            "resolved" => "No resolved tickets yet. Once your tickets are solved, they will appear here.",
            "closed" => "No closed tickets. Closed tickets will be archived here for your reference.",
            _ => "No tickets found. Create your first support ticket to get help from our team.",
        };
    }

    private string GetProfileNotificationsEmptyTitle()
    {
        if (!IsAuthenticated)
        {
            return "Sign in to view notifications.";
        }

        return "You're all caught up";
    }

    /// <summary>
    /// Shows the notifications status text as the empty-state message unless it is blank or equals
    /// the translated default, compared ignoring case; in those cases a fixed message is used.
    /// </summary>
    private string GetProfileNotificationsEmptyMessage()
    {
        if (!IsAuthenticated)
        {
            return "Please sign in to view your latest updates and alerts.";
        }

        var status = ProfileNotificationsStatus?.Trim() ?? string.Empty;
        var defaultStatus = LocalizationService.Instance.Translate("No new notifications.");
        if (!string.IsNullOrWhiteSpace(status) &&
            !status.Equals(defaultStatus, StringComparison.OrdinalIgnoreCase))
        {
            return status;
        }

        return "No notifications yet. We'll let you know as soon as something new arrives.";
    }

    private string GetProfileAnnouncementsEmptyTitle()
    {
        if (!IsAuthenticated)
        {
            return "Sign in to view announcements.";
        }

        return "No announcements yet";
    }

    /// <summary>
    /// Same rule as the notifications message: a custom announcements status wins, and a blank or
    /// default status gives the fixed text.
    /// </summary>
    private string GetProfileAnnouncementsEmptyMessage()
    {
        if (!IsAuthenticated)
        {
            return "Please sign in to see the latest product updates.";
        }

        var status = ProfileAnnouncementsStatus?.Trim() ?? string.Empty;
        var defaultStatus = LocalizationService.Instance.Translate("No announcements at the moment.");
        if (!string.IsNullOrWhiteSpace(status) &&
            !status.Equals(defaultStatus, StringComparison.OrdinalIgnoreCase))
        {
            return status;
        }

        return "When we publish new updates or releases, they will appear here.";
    }

    /// <summary>
    /// Blank URLs are ignored before reaching LaunchExternalUrl.
    /// </summary>
    private void OpenExternalLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        LaunchExternalUrl(url);
    }

    /// <summary>
    /// Reads the executing assembly's version, falling back to "1.0.0" when the version is null or
    /// reflection throws.
    /// </summary>
    private static string ResolveAppVersion()
    {
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }
        catch
        {
            return "1.0.0";
        }
    }

    /// <summary>
    /// Returns null for a blank or missing path. A relative path makes the absolute Uri constructor
    /// throw, which the catch also turns into null.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadImagePreview(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return null;
        }

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the bitmap does not keep reading
            // from the file afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drops the preview and raises the four properties derived from it so the coupon display
    /// empties.
    /// </summary>
    private void ClearCouponPreview()
    {
        _couponPreview = null;
        CouponStatusMessage = string.Empty;
        OnPropertyChanged(nameof(HasCouponPreview));
        OnPropertyChanged(nameof(CouponPreviewTitle));
        OnPropertyChanged(nameof(CouponPreviewValue));
        OnPropertyChanged(nameof(CouponPreviewDiscountText));
    }

    /// <summary>
    /// Passes null to ResolveCouponPlanId and validates with its result; ValidateCouponAsync
    /// resolves the plan id again from that value.
    /// </summary>
    private async Task ApplyCouponAsync()
    {
        var planId = ResolveCouponPlanId(null);
        await ValidateCouponAsync(planId);
    }

    /// <summary>
    /// Skipped while signed out, while IsBusy is set, or during another check; an empty code or an
    /// unresolved plan clears the preview before any request.
    /// </summary>
    private async Task ValidateCouponAsync(int? planId)
    {
        if (!IsAuthenticated || IsBusy || IsCouponChecking)
        {
            return;
        }

        var code = CouponCode?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            CouponStatusMessage = LocalizationService.Instance.Translate("Enter coupon code");
            ClearCouponPreview();
            return;
        }

        var resolvedPlanId = ResolveCouponPlanId(planId);
        if (!resolvedPlanId.HasValue)
        {
            CouponStatusMessage = LocalizationService.Instance.Translate("Select a plan to check the coupon.");
            ClearCouponPreview();
            return;
        }

        IsCouponChecking = true;
        CouponStatusMessage = LocalizationService.Instance.Translate("Checking coupon...");

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // A successful call stores the preview, and the four dependent properties are raised
            // so the display reads it.
            _couponPreview = await _apiClient.ValidateCouponAsync(resolvedPlanId.Value, code, cts.Token);
            CouponStatusMessage = string.Empty;
            OnPropertyChanged(nameof(HasCouponPreview));
            OnPropertyChanged(nameof(CouponPreviewTitle));
            OnPropertyChanged(nameof(CouponPreviewValue));
            OnPropertyChanged(nameof(CouponPreviewDiscountText));
        }
        catch (Exception ex)
        {
            _couponPreview = null;
            // InvalidOperationException is reported as "Invalid coupon code"; any other exception
            // goes through BuildFriendlyError. The preview is cleared in either case.
            CouponStatusMessage = ex is InvalidOperationException
                ? LocalizationService.Instance.Translate("Invalid coupon code")
                : BuildFriendlyError(ex);
            OnPropertyChanged(nameof(HasCouponPreview));
            OnPropertyChanged(nameof(CouponPreviewTitle));
            OnPropertyChanged(nameof(CouponPreviewValue));
            OnPropertyChanged(nameof(CouponPreviewDiscountText));
        }
        finally
        {
            IsCouponChecking = false;
        }
    }

    /// <summary>
    /// Opens the payment center with no plan preselected and starts a forced reload of payment
    /// methods without awaiting it.
    /// </summary>
    private void OpenPaymentCenter()
    {
        _selectedProfilePaymentPlanId = null;
        ProfilePaymentCenterStatus = string.Empty;
        OnPropertyChanged(nameof(PaymentCenterSelectedPlanText));
        _ = EnsurePaymentMethodsLoadedAsync(true);
        SetCurrentPage("profile-payment-center");
    }

    /// <summary>
    /// Looks up planId in ProfilePlans; an unknown id leaves the selection null, the same as
    /// OpenPaymentCenter, but unlike it this does not reload payment methods.
    /// </summary>
    private void StartSubscriptionCheckout(int planId)
    {
        ProfileSubscriptionPlan? matchedPlan = null;
        foreach (var candidate in ProfilePlans)
        {
            if (candidate.Id != planId)
            {
                continue;
            }

            matchedPlan = candidate;
            break;
        }

        _selectedProfilePaymentPlanId = matchedPlan?.Id;
        ProfilePaymentCenterStatus = string.Empty;
        OnPropertyChanged(nameof(PaymentCenterSelectedPlanText));
        SetCurrentPage("profile-payment-center");
    }

    /// <summary>
    /// Gateways are stored trimmed and lowercased; mobile-only gateways are ignored with no
    /// message, and unavailable ones set a status without changing the selection.
    /// </summary>
    private void SelectProfilePaymentMethod(string? gateway)
    {
        if (string.IsNullOrWhiteSpace(gateway))
        {
            return;
        }

        var normalized = gateway.Trim().ToLowerInvariant();
        if (IsMobileOnlyProfileGateway(normalized))
        {
            return;
        }

        if (!IsGatewayAvailableInProfileMethods(normalized))
        {
            ProfilePaymentCenterStatus = "This payment method is currently disabled by admin.";
            return;
        }

        SelectedProfilePaymentGateway = normalized;
        ProfilePaymentCenterStatus = SelectedProfilePaymentMethodLabel + " is selected.";
    }

    /// <summary>
    /// Repeats the gateway checks at checkout time, then routes: "stripe", "paypal" and "card" use
    /// a hosted checkout session, "alipay" and "wechat_pay" use a direct intent, and any other
    /// gateway only sets a status message.
    /// </summary>
    private async Task ContinuePaymentCenterAsync()
    {
        if (!IsAuthenticated || IsBusy || IsProfilePaymentCheckoutLaunching)
        {
            return;
        }

        var normalized = SelectedProfilePaymentGateway.Trim().ToLowerInvariant();
        if (IsMobileOnlyProfileGateway(normalized))
        {
            ProfilePaymentCenterStatus = "This method is available only on mobile devices.";
            return;
        }

        if (!IsGatewayAvailableInProfileMethods(normalized))
        {
            ProfilePaymentCenterStatus = "This payment method is currently disabled by admin.";
            return;
        }

        // A plan with an Id of zero or below is treated the same as no plan.
        var selectedPlan = ResolvePaymentCenterPlan();
        if (selectedPlan == null || selectedPlan.Id <= 0)
        {
            ProfilePaymentCenterStatus = "No subscription plan is available for checkout.";
            return;
        }

        if (normalized is not ("stripe" or "paypal" or "card"))
        {
            if (normalized is "alipay" or "wechat_pay")
            {
                await ContinueDirectWalletCheckoutAsync(normalized, selectedPlan);
                return;
            }

            var unsupportedGatewayLabel = ResolvePaymentGatewayLabel(normalized);
            ProfilePaymentCenterStatus =
                unsupportedGatewayLabel + " desktop checkout integration is coming soon. Please use Stripe, PayPal, Pay with Card, Alipay, or WeChat Pay.";
            return;
        }

        var gatewayLabel = ResolvePaymentGatewayLabel(normalized);
        IsProfilePaymentCheckoutLaunching = true;
        ProfilePaymentCenterStatus = "Starting " + gatewayLabel + " checkout...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // Starts the session, opens its CheckoutUrl, then polls in the background; the
            // launching flag clears in finally once the URL is opened, not when payment completes.
            var session = await _apiClient.StartBillingCheckoutAsync(normalized, selectedPlan.Id, cts.Token);
            LaunchExternalUrl(session.CheckoutUrl);
            ProfilePaymentCenterStatus =
                ResolvePaymentGatewayLabel(session.Gateway) + " checkout opened in your browser.";
            StatusMessage = "Checkout started for " + selectedPlan.Name + ".";
            // The polling task is not awaited; MonitorCheckoutSessionAsync catches its own
            // exceptions and writes them to the status.
            _ = MonitorCheckoutSessionAsync(session);
        }
        catch (Exception ex)
        {
            ProfilePaymentCenterStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfilePaymentCheckoutLaunching = false;
        }
    }

    /// <summary>
    /// Polls VerifyCheckoutAsync up to 12 times with a 5-second delay before each call, about 60
    /// seconds of waiting plus request time. For "stripe" the session's SubscriptionId is sent as
    /// the checkout session id, for "paypal" as the subscription id, and any other gateway stops
    /// with a missing-reference message.
    /// </summary>
    private async Task MonitorCheckoutSessionAsync(BillingCheckoutSession session)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.Gateway))
        {
            return;
        }

        var normalizedGateway = session.Gateway.Trim().ToLowerInvariant();
        var checkoutSessionId = string.Empty;
        var subscriptionId = string.Empty;
        if (normalizedGateway == "stripe")
        {
            checkoutSessionId = session.SubscriptionId;
        }
        else if (normalizedGateway == "paypal")
        {
            subscriptionId = session.SubscriptionId;
        }

        if (string.IsNullOrWhiteSpace(checkoutSessionId) && string.IsNullOrWhiteSpace(subscriptionId))
        {
            ProfilePaymentCenterStatus = LocalizationService.Instance.Translate(
                "Missing checkout reference for billing verification.");
            return;
        }

        IsProfilePaymentStatusSyncing = true;
        try
        {
            // The delay comes before every request, including the first, so the first check
            // happens about 5 seconds after launch.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var verification = await _apiClient.VerifyCheckoutAsync(
                    normalizedGateway,
                    checkoutSessionId,
                    subscriptionId,
                    cts.Token);

                var status = (verification.Status ?? string.Empty).Trim().ToLowerInvariant();
                // "success" or "succeeded" ends polling and forces a reload of subscription and
                // payment data; "failed", "failure" or "error" ends it with a failure message; any
                // other status keeps polling and shows progress such as "(3/12)".
                if (status == "success" || status == "succeeded")
                {
                    ProfilePaymentCenterStatus =
                        ResolvePaymentGatewayLabel(verification.Gateway) + " payment confirmed successfully.";
                    StatusMessage = ResolvePaymentGatewayLabel(verification.Gateway) + " payment completed.";
                    await EnsureSubscriptionPageDataLoadedAsync(true);
                    await EnsurePaymentsLoadedAsync(true);
                    return;
                }

                if (status == "failed" || status == "failure" || status == "error")
                {
                    ProfilePaymentCenterStatus =
                        ResolvePaymentGatewayLabel(verification.Gateway) + " payment failed or was canceled.";
                    return;
                }

                ProfilePaymentCenterStatus =
                    $"Checking {ResolvePaymentGatewayLabel(verification.Gateway)} payment status ({attempt + 1}/12)...";
            }

            // Reached only after 12 non-final statuses.
            ProfilePaymentCenterStatus =
                ResolvePaymentGatewayLabel(session.Gateway) + " payment is still processing. You can check Payment History shortly.";
        }
        catch (Exception ex)
        {
            ProfilePaymentCenterStatus = BuildFriendlyError(ex);
        }
        finally
        {
            IsProfilePaymentStatusSyncing = false;
        }
    }

    /// <summary>
    /// Creates a direct billing intent; when it returns a NextActionUrl, that URL is opened and
    /// MonitorDirectBillingIntentAsync polls in the background, otherwise only the intent's
    /// normalized status is shown.
    /// </summary>
    private async Task ContinueDirectWalletCheckoutAsync(
        string gateway,
        ProfileSubscriptionPlan selectedPlan)
    {
        var gatewayLabel = ResolvePaymentGatewayLabel(gateway);
        IsProfilePaymentCheckoutLaunching = true;
        ProfilePaymentCenterStatus = "Starting " + gatewayLabel + " checkout...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var intent = await _apiClient.CreateDirectBillingIntentAsync(
                selectedPlan.Id,
                gateway,
                cts.Token);

            if (!string.IsNullOrWhiteSpace(intent.NextActionUrl))
            {
                LaunchExternalUrl(intent.NextActionUrl);
                ProfilePaymentCenterStatus =
                    gatewayLabel + " checkout opened in your browser. Waiting for confirmation...";
                StatusMessage = gatewayLabel + " payment launched for " + selectedPlan.Name + ".";
                _ = MonitorDirectBillingIntentAsync(intent.PaymentIntentId, gatewayLabel);
                return;
            }

            ProfilePaymentCenterStatus =
                gatewayLabel + " intent created with status '" + NormalizePaymentStatusLabel(intent.Status) + "'.";
        }
        catch (Exception ex)
        {
            ProfilePaymentCenterStatus = BuildFriendlyError(ex);
        }
        finally
        {
            // The launching flag is cleared once the intent call finishes, whether or not a URL
            // was opened or polling started.
            IsProfilePaymentCheckoutLaunching = false;
        }
    }
}
