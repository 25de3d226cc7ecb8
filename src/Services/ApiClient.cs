/*
 * Each public method maps to one backend path and either builds a query with escaped values or
 * sends an anonymous object as a JSON body, and every response goes through ReadAsync. The single
 * HttpClient is shared state: its base address is fixed at construction, and SetAuthToken changes
 * the Authorization header for all later calls. The device identity goes with the login, register
 * and verify-email bodies. ReadAsync turns failures and verification replies into exceptions, so
 * callers only get a value on success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GalteTia.Desktop.App.Config;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;

namespace GalteTia.Desktop.App.Services;

/// <summary>
/// The one client for the GalteTia backend at ApiBaseUrl. A refusal from the server throws
/// InvalidOperationException with the server's own message, a needed email code throws
/// VerificationRequiredException, and transport failures stay HttpRequestException.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names, so { challengeId } goes out as "challengeId", and they
    /// read property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Sent as the "device" property of sign-in bodies.
    /// </summary>
    private readonly DeviceIdentity _device;

    public ApiClient(AppSettings settings, DeviceIdentity device)
    {
        _device = device;
        // A base whose path ends in /api becomes .../api/, so a relative path such as auth/login
        // resolves beneath it; without the final slash, relative resolution would replace the api
        // segment.
        _http = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl.Trim().TrimEnd('/') + "/") };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// A blank token removes the Authorization header.
    /// </summary>
    public void SetAuthToken(string token)
    {
        // Changes the default headers, so it applies to every later request through this client.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token.Trim());
    }

    /// <summary>
    /// Later calls through this instance throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The anonymous body becomes email, password and device in camelCase.
    /// </summary>
    public Task<AuthSession> LoginAsync(string email, string password, CancellationToken cancellationToken) =>
        PostAsync<AuthSession>("auth/login", new { email, password, device = _device }, cancellationToken);

    public Task<AuthSession> RegisterAsync(string name, string email, string password, string passwordConfirmation, CancellationToken cancellationToken) =>
        PostAsync<AuthSession>("auth/register", new { name, email, password, passwordConfirmation, device = _device }, cancellationToken);

    public Task<AuthSession> VerifyEmailOtpAsync(string challengeId, string code, CancellationToken cancellationToken) =>
        PostAsync<AuthSession>("auth/verify-email", new { challengeId, code, device = _device }, cancellationToken);

    public Task<VerificationInfo> ResendEmailOtpAsync(string challengeId, CancellationToken cancellationToken) =>
        PostAsync<VerificationInfo>("auth/resend-email", new { challengeId }, cancellationToken);

    /// <summary>
    /// Only the message text of the reply is returned.
    /// </summary>
    public async Task<string> RequestPasswordResetAsync(string email, CancellationToken cancellationToken) =>
        (await PostAsync<ServerMessage>("auth/forgot-password", new { email }, cancellationToken)).Message;

    public Task<DesktopRuntimeSettings> GetDesktopRuntimeSettingsAsync(string platform, CancellationToken cancellationToken) =>
        GetAsync<DesktopRuntimeSettings>($"desktop/runtime-settings?platform={Uri.EscapeDataString(platform)}", cancellationToken);

    public Task<ManagedAppContent> GetManagedAppContentAsync(string language, CancellationToken cancellationToken) =>
        GetAsync<ManagedAppContent>($"app-content?language={Uri.EscapeDataString(language)}", cancellationToken);

    /// <summary>
    /// The await lets Task&lt;List&lt;T&gt;&gt; become Task&lt;IReadOnlyList&lt;T&gt;&gt;, which
    /// has no direct conversion; the same holds for the other list methods.
    /// </summary>
    public async Task<IReadOnlyList<ServerModel>> GetServerCatalogAsync(string protocol, CancellationToken cancellationToken) =>
        await GetAsync<List<ServerModel>>($"servers?protocol={Uri.EscapeDataString(protocol)}", cancellationToken);

    /// <summary>
    /// A null server id asks the backend to choose the server.
    /// </summary>
    public Task<ConnectionStartResult> StartConnectionAsync(int? serverId, string protocol, CancellationToken cancellationToken) =>
        PostAsync<ConnectionStartResult>("connections/start", new { serverId, protocol }, cancellationToken);

    /// <summary>
    /// The server id goes into the path, the protocol into the escaped query.
    /// </summary>
    public Task<VpnServerConfig> GetServerConfigAsync(int serverId, string protocol, CancellationToken cancellationToken) =>
        GetAsync<VpnServerConfig>($"servers/{serverId}/config?protocol={Uri.EscapeDataString(protocol)}", cancellationToken);

    /// <summary>
    /// Typed as ServerMessage only so that a refusal still throws; the reply text is dropped.
    /// </summary>
    public Task SendHeartbeatAsync(long connectionLogId, long bytesIn, long bytesOut, int sessionDurationSeconds, int pingMs, int jitterMs, double packetLossPercent, CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>($"connections/{connectionLogId}/heartbeat",
            new { bytesIn, bytesOut, sessionDurationSeconds, pingMs, jitterMs, packetLossPercent },
            cancellationToken);

    /// <summary>
    /// Same body as the heartbeat without the quality figures.
    /// </summary>
    public Task DisconnectAsync(long connectionLogId, long bytesIn, long bytesOut, int sessionDurationSeconds, CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>($"connections/{connectionLogId}/disconnect", new { bytesIn, bytesOut, sessionDurationSeconds }, cancellationToken);

    public Task<NetworkIdentitySnapshot> GetNetworkIdentityAsync(CancellationToken cancellationToken) =>
        GetAsync<NetworkIdentitySnapshot>("network/identity", cancellationToken);

    public Task<ProfileSubscriptionData> GetProfileSubscriptionDataAsync(CancellationToken cancellationToken) =>
        GetAsync<ProfileSubscriptionData>("profile/subscription", cancellationToken);

    public Task<ProfileDeviceSummary> GetProfileDeviceSummaryAsync(CancellationToken cancellationToken) =>
        GetAsync<ProfileDeviceSummary>("profile/devices/summary", cancellationToken);

    public Task<ProfileConnectedDevicesData> GetProfileConnectedDevicesAsync(CancellationToken cancellationToken) =>
        GetAsync<ProfileConnectedDevicesData>("profile/devices", cancellationToken);

    /// <summary>
    /// Returns how many other sessions were logged out.
    /// </summary>
    public async Task<int> RevokeOtherSessionsAsync(CancellationToken cancellationToken) =>
        (await PostAsync<RevokedCount>("profile/devices/revoke-others", new { }, cancellationToken)).Revoked;

    /// <summary>
    /// An empty object is sent so the request still has a JSON body.
    /// </summary>
    public Task RevokeDeviceSessionAsync(int deviceId, CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>($"profile/devices/{deviceId}/revoke", new { }, cancellationToken);

    /// <summary>
    /// The int limit goes in as is; it needs no escaping.
    /// </summary>
    public async Task<IReadOnlyList<ProfilePaymentEntry>> GetProfilePaymentsAsync(int limit, CancellationToken cancellationToken) =>
        await GetAsync<List<ProfilePaymentEntry>>($"profile/payments?limit={limit}", cancellationToken);

    /// <summary>
    /// The uuid is escaped as a path segment; Url is null when the server sends none.
    /// </summary>
    public async Task<string?> GetPaymentInvoiceDownloadUrlAsync(string paymentUuid, CancellationToken cancellationToken) =>
        (await GetAsync<InvoiceLink>($"profile/payments/{Uri.EscapeDataString(paymentUuid)}/invoice", cancellationToken)).Url;

    public async Task<IReadOnlyList<ProfileNotificationEntry>> GetProfileNotificationsAsync(int limit, CancellationToken cancellationToken) =>
        await GetAsync<List<ProfileNotificationEntry>>($"profile/notifications?limit={limit}", cancellationToken);

    public Task MarkAllNotificationsReadAsync(CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>("profile/notifications/read-all", new { }, cancellationToken);

    /// <summary>
    /// Both values go in the query; only the platform is escaped.
    /// </summary>
    public async Task<IReadOnlyList<ProfileAnnouncementEntry>> GetProfileAnnouncementsAsync(string platform, int limit, CancellationToken cancellationToken) =>
        await GetAsync<List<ProfileAnnouncementEntry>>($"announcements?platform={Uri.EscapeDataString(platform)}&limit={limit}", cancellationToken);

    public async Task<IReadOnlyList<ProfilePaymentMethodOption>> GetBillingMethodsAsync(string platform, CancellationToken cancellationToken) =>
        await GetAsync<List<ProfilePaymentMethodOption>>($"billing/methods?platform={Uri.EscapeDataString(platform)}", cancellationToken);

    public Task<BillingCheckoutSession> StartBillingCheckoutAsync(string gateway, int planId, CancellationToken cancellationToken) =>
        PostAsync<BillingCheckoutSession>("billing/checkout", new { gateway, planId }, cancellationToken);

    /// <summary>
    /// Both ids are sent, and the server decides which one applies to the gateway.
    /// </summary>
    public Task<BillingCheckoutVerification> VerifyCheckoutAsync(string gateway, string checkoutSessionId, string subscriptionId, CancellationToken cancellationToken) =>
        PostAsync<BillingCheckoutVerification>("billing/checkout/verify", new { gateway, checkoutSessionId, subscriptionId }, cancellationToken);

    /// <summary>
    /// Parameter order differs from StartBillingCheckoutAsync: plan first, then gateway.
    /// </summary>
    public Task<DirectBillingIntent> CreateDirectBillingIntentAsync(int planId, string gateway, CancellationToken cancellationToken) =>
        PostAsync<DirectBillingIntent>("billing/intents", new { planId, gateway }, cancellationToken);

    public Task<DirectBillingIntentSync> SyncDirectBillingIntentAsync(string paymentIntentId, CancellationToken cancellationToken) =>
        PostAsync<DirectBillingIntentSync>($"billing/intents/{Uri.EscapeDataString(paymentIntentId)}/sync", new { }, cancellationToken);

    public Task<CouponPreview> ValidateCouponAsync(int planId, string code, CancellationToken cancellationToken) =>
        PostAsync<CouponPreview>("billing/coupons/validate", new { planId, code }, cancellationToken);

    public Task CancelSubscriptionAsync(CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>("profile/subscription/cancel", new { }, cancellationToken);

    public Task ChangePasswordAsync(string currentPassword, string password, string passwordConfirmation, CancellationToken cancellationToken) =>
        PostAsync<ServerMessage>("profile/password", new { currentPassword, password, passwordConfirmation }, cancellationToken);

    public async Task<IReadOnlyList<SupportTicket>> GetSupportTicketsAsync(CancellationToken cancellationToken) =>
        await GetAsync<List<SupportTicket>>("support/tickets", cancellationToken);

    /// <summary>
    /// Sent as multipart form data so the file at AttachmentPath goes with the ticket.
    /// </summary>
    public Task<SupportTicket> CreateSupportTicketAsync(SupportTicketCreateRequest request, CancellationToken cancellationToken) =>
        PostFormAsync<SupportTicket>("support/tickets", new()
        {
            ["subject"] = request.Subject,
            ["message"] = request.Message,
            ["priority"] = request.Priority,
            ["category"] = request.Category,
            ["languageCode"] = request.LanguageCode
        }, request.AttachmentPath, cancellationToken);

    public async Task<IReadOnlyList<SupportMessage>> GetSupportTicketMessagesAsync(int ticketId, CancellationToken cancellationToken) =>
        await GetAsync<List<SupportMessage>>($"support/tickets/{ticketId}/messages", cancellationToken);

    /// <summary>
    /// The ticket id goes into the path; the form holds only the message and language.
    /// </summary>
    public Task<SupportMessage> CreateSupportMessageAsync(SupportMessageCreateRequest request, CancellationToken cancellationToken) =>
        PostFormAsync<SupportMessage>($"support/tickets/{request.TicketId}/messages", new()
        {
            ["message"] = request.Message,
            ["languageCode"] = request.LanguageCode
        }, request.AttachmentPath, cancellationToken);

    public Task<SupportTicket> CloseSupportTicketAsync(int ticketId, CancellationToken cancellationToken) =>
        PostAsync<SupportTicket>($"support/tickets/{ticketId}/close", new { }, cancellationToken);

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        // The response is disposed only after ReadAsync has read its body.
        using var response = await _http.GetAsync(path, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        // The body is serialized with the shared Web options, which is where the camelCase names
        // come from.
        using var response = await _http.PostAsJsonAsync(path, body, Json, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<T> PostFormAsync<T>(string path, Dictionary<string, string> fields, string? attachmentPath, CancellationToken cancellationToken)
    {
        // Disposing the form also disposes the contents added to it.
        using var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
        {
            // A null value would make StringContent throw, so it becomes an empty field.
            form.Add(new StringContent(value ?? string.Empty), name);
        }

        if (!string.IsNullOrWhiteSpace(attachmentPath))
        {
            // The whole file is read into memory first; a missing file throws from here before any
            // request is sent.
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(attachmentPath, cancellationToken));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The part is named attachment and keeps the file's own name.
            form.Add(file, "attachment", Path.GetFileName(attachmentPath));
        }

        using var response = await _http.PostAsync(path, form, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A body carrying "verification" means the server wants an emailed code before it signs in.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read once as text, so the same text serves both the error and the success
        // path.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonDocument? document = null;
        try
        {
            // Invalid JSON is swallowed only on a failed status, so the status-based message below
            // is used; on success the JsonException propagates.
            document = string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
        }

        // A null document is allowed here; using simply skips disposal.
        using (document)
        {
            // The default JsonElement has ValueKind Undefined, which below stands for no body.
            var root = document?.RootElement ?? default;
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 422 with {"message":"Email taken"} throws with that text, while a 500
                // with an HTML or empty body throws "Request failed with status 500."
                var message = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var m) ? m.GetString() : null;
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                    ? $"Request failed with status {(int)response.StatusCode}."
                    : message);
            }

            // Checked on every successful response, before T is read, so any endpoint that returns
            // a verification object throws VerificationRequiredException instead of returning.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("verification", out var v) && v.ValueKind == JsonValueKind.Object)
            {
                var verification = v.Deserialize<VerificationInfo>(Json)!;
                throw new VerificationRequiredException(verification.Message, verification);
            }

            // An empty success body, such as from a 204, throws instead of giving default(T).
            return root.ValueKind == JsonValueKind.Undefined
                ? throw new InvalidOperationException("The server sent an empty response.")
                : root.Deserialize<T>(Json)!;
        }
    }

    /// <summary>
    /// Private reply shapes for calls where only one field is read.
    /// </summary>
    private sealed record ServerMessage(string Message);

    private sealed record RevokedCount(int Revoked);

    private sealed record InvoiceLink(string? Url);
}
