/*
 * Data shapes for billing: the payment methods a user picks from, a checkout session and its
 * verification, direct payment intents with their sync result, and coupon previews. Only the
 * method option notifies, so a bound list redraws when IsSelected changes after loading; the other
 * classes are read from JSON as they are.
 */
using GalteTia.Desktop.App.Infrastructure;

namespace GalteTia.Desktop.App.Models;

public sealed class ProfilePaymentMethodOption : ObservableObject
{
    private bool _isSelected;

    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AccentColorHex { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true when the JSON leaves it out.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public bool IsSelected
    {
        get => _isSelected;
        // SetField raises no event when the value is unchanged.
        set => SetField(ref _isSelected, value);
    }
}

public sealed class BillingCheckoutSession
{
    public string Gateway { get; set; } = string.Empty;
    public string CheckoutUrl { get; set; } = string.Empty;
    /// <summary>
    /// The gateway's reference: Stripe's checkout session id or PayPal's subscription id.
    /// </summary>
    public string SubscriptionId { get; set; } = string.Empty;
}

public sealed class BillingCheckoutVerification
{
    /// <summary>
    /// Status strings keep the server's wording; nothing here maps them to fixed values.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class DirectBillingIntent
{
    public string PaymentIntentId { get; set; } = string.Empty;
    /// <summary>
    /// Null when the server reports no follow-up link.
    /// </summary>
    public string? NextActionUrl { get; set; }
    public string Status { get; set; } = string.Empty;
}

public sealed class DirectBillingIntentSync
{
    public string Status { get; set; } = string.Empty;
    public string? NextActionUrl { get; set; }
}

public sealed class CouponPreview
{
    public string Code { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    /// <summary>
    /// All three amounts are the server's values; FinalPrice is not computed here from the other
    /// two.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public decimal OriginalPrice { get; set; }
    public decimal FinalPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
}
