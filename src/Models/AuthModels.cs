/*
 * Plain data classes that the API client fills from backend JSON for sign-in, email verification,
 * desktop runtime settings, release info and app content. They hold no logic: non-nullable strings
 * start empty so bound text never sees null, defaults cover fields the JSON leaves out, and
 * Default builds a new built-in content object on each read.
 */
namespace GalteTia.Desktop.App.Models;

public sealed class AuthSession
{
    public string Token { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}

/// <summary>
/// An emailed-code challenge; the code is checked against ChallengeId until ExpiresAt.
/// </summary>
public sealed class VerificationInfo
{
    public string ChallengeId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Stays null when the server sends no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class DesktopRuntimeSettings
{
    /// <summary>
    /// Null when the server does not say, which keeps the app's current setting.
    /// </summary>
    public bool? PasswordResetEnabled { get; set; }
    /// <summary>
    /// Defaults to true, so a response that omits this field leaves the support center visible.
    /// </summary>
    public bool SupportCenterVisible { get; set; } = true;
    public bool SupportCenterMaintenanceMode { get; set; }
    /// <summary>
    /// Null when the server sends no maintenance text.
    /// </summary>
    public string? SupportCenterMaintenanceMessage { get; set; }
    /// <summary>
    /// Null when the response carries no release block.
    /// </summary>
    public DesktopReleaseInfo? Release { get; set; }
}

public sealed class DesktopReleaseInfo
{
    public bool IsActive { get; set; }
    /// <summary>
    /// Versions stay as the server's strings; nothing here parses or compares them.
    /// </summary>
    public string MinimumVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    /// <summary>
    /// Null when the server gives no download link.
    /// </summary>
    public string? DownloadUrl { get; set; }
    public bool ForceUpdate { get; set; }
}

public sealed class SocialLink
{
    public string Label { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

public sealed class ManagedAppContent
{
    public string Description { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    public string PrivacyTitle { get; set; } = string.Empty;
    public string PrivacyBody { get; set; } = string.Empty;
    public string ConfidentialityTitle { get; set; } = string.Empty;
    public string ConfidentialityBody { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so it can be enumerated even when the JSON omits it.
    /// </summary>
    public List<SocialLink> SocialLinks { get; set; } = new();

    /// <summary>
    /// Built-in content shown while signed out, before any server content can be loaded.
    /// </summary>
    public static ManagedAppContent Default => new()
    {
        Description = "GalteTia is a VPN client that connects you to VLESS Reality servers and keeps your traffic private.",
        PrivacyTitle = "Privacy Policy",
        PrivacyBody = "GalteTia keeps only what it needs to run your account: your email, your devices, your subscription and the usage totals of your sessions. We do not log the sites you visit or the content of your traffic.",
        ConfidentialityTitle = "Confidentiality Policy",
        ConfidentialityBody = "Account data is used only to provide the service and support. It is not sold or shared with third parties, except where the law requires it."
    };
}
