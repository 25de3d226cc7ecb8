/*
 * Data classes for the profile screens, covering subscription overview and plans, device summary
 * and list, payment history, notifications and announcements, all filled from backend JSON. Nested
 * objects and lists start initialized, so a response that omits them still gives empty values
 * rather than null. Only ProfileNotificationEntry notifies, and it derives IsUnread from Status.
 */
using GalteTia.Desktop.App.Infrastructure;

namespace GalteTia.Desktop.App.Models;

public sealed class ProfileSubscriptionData
{
    public ProfileSubscriptionOverview Overview { get; set; } = new();
    public List<ProfileSubscriptionPlan> Plans { get; set; } = new();
}

public sealed class ProfileSubscriptionOverview
{
    public string PlanName { get; set; } = string.Empty;
    /// <summary>
    /// Plain int, so a missing value reads as 0, unlike the nullable CurrentDaysLeft.
    /// </summary>
    public int DaysLeft { get; set; }
    public int MaxDevices { get; set; }
    public string PlanAccessLevel { get; set; } = string.Empty;
    public bool HasActiveSubscription { get; set; }
    public bool HasCurrentSubscription { get; set; }
    public string CurrentPlanName { get; set; } = string.Empty;
    public string CurrentStatus { get; set; } = string.Empty;
    public string CurrentBillingCycle { get; set; } = string.Empty;
    /// <summary>
    /// Null when absent, which keeps a missing price apart from a price of 0.
    /// </summary>
    public decimal? CurrentPrice { get; set; }
    public string CurrentCurrency { get; set; } = string.Empty;
    /// <summary>
    /// Null when the current subscription has no expiry in the response.
    /// </summary>
    public DateTimeOffset? CurrentExpiresAt { get; set; }
    public int? CurrentDaysLeft { get; set; }
}

public sealed class ProfileSubscriptionPlan
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string BillingCycle { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
}

public sealed class ProfileDeviceSummary
{
    /// <summary>
    /// Defaults to 0 when the JSON omits either count.
    /// </summary>
    public int ActiveDevices { get; set; }
    public int TotalDevices { get; set; }
    public bool CanManageOtherDevices { get; set; }
}

public sealed class ProfileConnectedDevicesData
{
    public ProfileDeviceSummary Summary { get; set; } = new();
    public List<ProfileConnectedDeviceEntry> Devices { get; set; } = new();
}

public sealed class ProfileConnectedDeviceEntry
{
    public int Id { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    /// <summary>
    /// Null when the server sends no last-seen time.
    /// </summary>
    public DateTimeOffset? LastSeenAt { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsMain { get; set; }
    public bool IsActive { get; set; }
    public bool CanLogout { get; set; }
}

public sealed class ProfilePaymentEntry
{
    public string Uuid { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset? PaidAt { get; set; }
    /// <summary>
    /// Can be null; GetPaymentInvoiceDownloadUrlAsync in ApiClient fetches a link per payment
    /// separately.
    /// </summary>
    public string? InvoiceDownloadUrl { get; set; }
}

public sealed class ProfileNotificationEntry : ObservableObject
{
    private string _status = string.Empty;

    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset? CreatedAt { get; set; }

    public string Status
    {
        get => _status;
        set
        {
            // IsUnread is computed from Status, so it gets its own change event, raised only when
            // Status really changed.
            if (SetField(ref _status, value)) OnPropertyChanged(nameof(IsUnread));
        }
    }

    /// <summary>
    /// Example: "read" or "READ" gives false; an empty string, "unread" or any other value gives
    /// true, so an entry whose Status was never set counts as unread.
    /// </summary>
    public bool IsUnread => !string.Equals(Status, "read", StringComparison.OrdinalIgnoreCase);
}

public sealed class ProfileAnnouncementEntry
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; set; }
}
