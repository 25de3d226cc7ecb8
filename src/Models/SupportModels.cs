/*
 * Support center data: tickets and their messages as read from the backend, plus the requests used
 * to open a ticket or reply. SupportTicket raises change events for Status and the last-message
 * fields, and its other members are plain. In both requests AttachmentPath is a local file path
 * that ApiClient reads and uploads with the multipart form.
 */
using GalteTia.Desktop.App.Infrastructure;

namespace GalteTia.Desktop.App.Models;

/// <summary>
/// Status and the last-message fields change in place after a reply, so they notify.
/// </summary>
public sealed class SupportTicket : ObservableObject
{
    private string _status = string.Empty;
    private string _lastMessagePreview = string.Empty;
    private DateTimeOffset? _lastMessageAt;

    public int Id { get; set; }
    public string DisplayNumber { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public DateTimeOffset? CreatedAt { get; set; }

    public string Status
    {
        get => _status;
        // SetField raises PropertyChanged only on a real change, so setting the same status again
        // does not redraw bound views.
        set => SetField(ref _status, value);
    }

    public string LastMessagePreview
    {
        get => _lastMessagePreview;
        set => SetField(ref _lastMessagePreview, value);
    }

    public DateTimeOffset? LastMessageAt
    {
        get => _lastMessageAt;
        set => SetField(ref _lastMessageAt, value);
    }
}

public sealed class SupportMessage
{
    public int Id { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool IsStaff { get; set; }
    /// <summary>
    /// A flag separate from AttachmentUrl; the two are read as sent and not kept in step here.
    /// </summary>
    public bool HasAttachment { get; set; }
    public string? AttachmentUrl { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
}

public sealed class SupportTicketCreateRequest
{
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Null or blank means no file; ApiClient sends the text fields alone then.
    /// </summary>
    public string? AttachmentPath { get; set; }
    /// <summary>
    /// Sent as the languageCode form field.
    /// </summary>
    public string LanguageCode { get; set; } = string.Empty;
}

public sealed class SupportMessageCreateRequest
{
    /// <summary>
    /// Used only in the request path, not as a form field.
    /// </summary>
    public int TicketId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? AttachmentPath { get; set; }
    public string LanguageCode { get; set; } = string.Empty;
}
