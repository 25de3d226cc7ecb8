// Stand-in for the GalteTia backend: the routes the desktop ApiClient calls, bound to 127.0.0.1.
// Tests build it in-process with Create and read its state (outbox, MarkPaid) directly.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalteTia.Backend;

public sealed class BackendHost
{
    private BackendHost(WebApplication app, BackendState state)
    {
        App = app;
        State = state;
    }

    public WebApplication App { get; }

    public BackendState State { get; }

    public static BackendHost Create(string url, string seedPath)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new BackendState(Seed.Load(seedPath));
        Map(app, state);
        return new BackendHost(app, state);
    }

    private static void Map(WebApplication app, BackendState state)
    {
        // A refusal answers with its status and { "message": ... }, which ApiClient shows as is.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiError error)
            {
                context.Response.StatusCode = error.Status;
                await context.Response.WriteAsJsonAsync(new { message = error.Message });
            }
        });

        (Account Account, Session Session) Auth(HttpContext context) => state.Authenticate(context.Request.Headers.Authorization);
        string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";
        object Message(string text) => new { message = text };

        app.MapPost("/auth/register", (JsonObject body) => state.Register(Text(body, "name"), Text(body, "email"), Text(body, "password"), Text(body, "passwordConfirmation")));
        app.MapPost("/auth/login", (JsonObject body) => state.Login(Text(body, "email"), Text(body, "password"), body["device"]?.Deserialize<DeviceInfo>(Web)));
        app.MapPost("/auth/verify-email", (JsonObject body) => state.VerifyEmail(Text(body, "challengeId"), Text(body, "code"), body["device"]?.Deserialize<DeviceInfo>(Web)));
        app.MapPost("/auth/resend-email", (JsonObject body) => state.ResendEmail(Text(body, "challengeId")));
        app.MapPost("/auth/forgot-password", (JsonObject body) => state.ForgotPassword(Text(body, "email")));
        app.MapGet("/desktop/runtime-settings", () => state.Seed.RuntimeSettings);
        app.MapGet("/app-content", (string? language) =>
            state.Seed.Content.GetValueOrDefault((language ?? "en").ToLowerInvariant()) ?? state.Seed.Content["en"]);

        app.MapGet("/servers", (HttpContext context, string? protocol) =>
        {
            Auth(context);
            return state.Catalog(protocol ?? "vless_reality");
        });
        app.MapGet("/servers/{id:int}/config", (HttpContext context, int id, string? protocol) => state.ServerConfig(Auth(context).Account, id, protocol ?? ""));
        app.MapPost("/connections/start", (HttpContext context, JsonObject body) =>
            state.StartConnection(Auth(context).Account, body["serverId"]?.GetValue<int>(), Text(body, "protocol")));
        app.MapPost("/connections/{id:long}/heartbeat", (HttpContext context, long id, JsonObject body) =>
        {
            var log = state.OpenLog(Auth(context).Account, id);
            RecordUsage(log, body);
            log.PingMs = (int)Number(body, "pingMs");
            log.JitterMs = (int)Number(body, "jitterMs");
            log.PacketLossPercent = body["packetLossPercent"]?.GetValue<double>() ?? 0;
            log.Heartbeats++;
            return Message("Heartbeat recorded.");
        });
        app.MapPost("/connections/{id:long}/disconnect", (HttpContext context, long id, JsonObject body) =>
        {
            var log = state.OpenLog(Auth(context).Account, id);
            RecordUsage(log, body);
            log.EndedAt = DateTimeOffset.UtcNow;
            return Message("Usage recorded.");
        });
        app.MapGet("/network/identity", (HttpContext context) =>
        {
            var log = state.ActiveLog(Auth(context).Account);
            return log is null
                ? new { ipAddress = context.Connection.RemoteIpAddress?.ToString() ?? "", countryName = "", countryCode = "" }
                : new { ipAddress = log.Server.IpAddress, countryName = log.Server.CountryName, countryCode = log.Server.CountryCode };
        });

        app.MapGet("/profile/subscription", (HttpContext context) => state.SubscriptionData(Auth(context).Account));
        app.MapPost("/profile/subscription/cancel", (HttpContext context) =>
        {
            state.CancelSubscription(Auth(context).Account);
            return Message("Subscription cancellation scheduled.");
        });
        app.MapPost("/profile/password", (HttpContext context, JsonObject body) =>
        {
            state.ChangePassword(Auth(context).Account, Text(body, "currentPassword"), Text(body, "password"), Text(body, "passwordConfirmation"));
            return Message("Password updated.");
        });
        app.MapGet("/profile/devices/summary", (HttpContext context) =>
        {
            var (account, session) = Auth(context);
            return state.Devices(account, session, withList: false);
        });
        app.MapGet("/profile/devices", (HttpContext context) =>
        {
            var (account, session) = Auth(context);
            return state.Devices(account, session, withList: true);
        });
        app.MapPost("/profile/devices/revoke-others", (HttpContext context) =>
        {
            var (account, session) = Auth(context);
            return new { revoked = state.RevokeDevices(account, session, null) };
        });
        app.MapPost("/profile/devices/{id:int}/revoke", (HttpContext context, int id) =>
        {
            var (account, session) = Auth(context);
            state.RevokeDevices(account, session, id);
            return Message("Device logged out.");
        });
        app.MapGet("/profile/payments", (HttpContext context, int? limit) =>
            state.Payments(Auth(context).Account, limit ?? 50).Select(payment => new
            {
                payment.Uuid, payment.PlanName, payment.Amount, payment.Currency, payment.Gateway, status = "paid", payment.PaidAt,
                invoiceDownloadUrl = $"{BaseUrl(context)}/invoices/{payment.Uuid}"
            }));
        app.MapGet("/profile/payments/{uuid}/invoice", (HttpContext context, string uuid) =>
        {
            var payment = state.Payments(Auth(context).Account, int.MaxValue).FirstOrDefault(item => item.Uuid == uuid)
                          ?? throw new ApiError(404, "Payment not found.");
            return new { url = $"{BaseUrl(context)}/invoices/{payment.Uuid}" };
        });
        app.MapGet("/invoices/{uuid}", (string uuid) =>
        {
            var payment = state.FindPayment(uuid);
            return Results.Text($"GalteTia invoice {payment.Uuid}\n{payment.PlanName}: {payment.Amount:0.00} {payment.Currency}\nPaid {payment.PaidAt:yyyy-MM-dd} via {payment.Gateway}\n");
        });
        app.MapGet("/profile/notifications", (HttpContext context, int? limit) => state.Notifications(Auth(context).Account, limit ?? 50, markRead: false));
        app.MapPost("/profile/notifications/read-all", (HttpContext context) =>
        {
            state.Notifications(Auth(context).Account, int.MaxValue, markRead: true);
            return Message("All notifications are marked as read.");
        });
        app.MapGet("/announcements", (HttpContext context, string? platform, int? limit) =>
        {
            Auth(context);
            return state.Seed.Announcements
                .Where(item => platform is null || item.Platforms.Contains(platform, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(item => item.PublishedAt)
                .Take(limit ?? 20)
                .Select(item => new { item.Id, item.Title, item.Body, item.PublishedAt });
        });

        app.MapGet("/billing/methods", (HttpContext context) =>
        {
            Auth(context);
            return state.Seed.PaymentMethods;
        });
        app.MapPost("/billing/coupons/validate", (HttpContext context, JsonObject body) =>
        {
            Auth(context);
            return state.Coupon((int)Number(body, "planId"), Text(body, "code"));
        });
        app.MapPost("/billing/checkout", (HttpContext context, JsonObject body) =>
        {
            var purchase = state.StartPurchase(Auth(context).Account, (int)Number(body, "planId"), Text(body, "gateway"), direct: false);
            return new { gateway = purchase.Gateway, checkoutUrl = $"{BaseUrl(context)}/checkout/{purchase.Reference}", subscriptionId = purchase.Reference };
        });
        app.MapPost("/billing/checkout/verify", (HttpContext context, JsonObject body) =>
        {
            var reference = Text(body, "checkoutSessionId") is { Length: > 0 } sessionId ? sessionId : Text(body, "subscriptionId");
            var purchase = state.FindPurchase(Auth(context).Account, reference);
            return new { status = purchase.Paid ? "success" : "pending", gateway = purchase.Gateway, message = purchase.Paid ? "Payment confirmed." : "Waiting for payment." };
        });
        app.MapPost("/billing/intents", (HttpContext context, JsonObject body) =>
        {
            var purchase = state.StartPurchase(Auth(context).Account, (int)Number(body, "planId"), Text(body, "gateway"), direct: true);
            return new { paymentIntentId = purchase.Reference, nextActionUrl = $"{BaseUrl(context)}/checkout/{purchase.Reference}", status = "requires_action" };
        });
        app.MapPost("/billing/intents/{id}/sync", (HttpContext context, string id) =>
        {
            var purchase = state.FindPurchase(Auth(context).Account, id);
            return purchase.Paid
                ? new { status = "succeeded", nextActionUrl = (string?)null }
                : new { status = "requires_action", nextActionUrl = (string?)$"{BaseUrl(context)}/checkout/{purchase.Reference}" };
        });
        app.MapGet("/checkout/{reference}", (string reference) =>
            Results.Text($"Checkout {reference}: this stand-in takes no payment; the checkout stays unpaid.\n"));

        app.MapGet("/support/tickets", (HttpContext context) =>
        {
            var account = Auth(context).Account;
            return state.Tickets(account).Select(TicketView);
        });
        app.MapPost("/support/tickets", async (HttpContext context) =>
        {
            var account = Auth(context).Account;
            var form = await context.Request.ReadFormAsync();
            var (name, bytes) = await ReadAttachmentAsync(form);
            return TicketView(state.CreateTicket(account, form["subject"].ToString(), form["category"].ToString(), form["priority"].ToString(), form["message"].ToString(), name, bytes));
        }).DisableAntiforgery();
        app.MapGet("/support/tickets/{id:int}/messages", (HttpContext context, int id) =>
            state.FindTicket(Auth(context).Account, id).Messages.Select(MessageView));
        app.MapPost("/support/tickets/{id:int}/messages", async (HttpContext context, int id) =>
        {
            var account = Auth(context).Account;
            var form = await context.Request.ReadFormAsync();
            var (name, bytes) = await ReadAttachmentAsync(form);
            return MessageView(state.Reply(account, id, form["message"].ToString(), name, bytes));
        }).DisableAntiforgery();
        app.MapPost("/support/tickets/{id:int}/close", (HttpContext context, int id) =>
        {
            var ticket = state.FindTicket(Auth(context).Account, id);
            ticket.Status = "closed";
            return TicketView(ticket);
        });
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static string Text(JsonObject body, string name) => body[name]?.GetValue<string>() ?? "";

    private static long Number(JsonObject body, string name) => body[name]?.GetValue<long>() ?? 0;

    private static void RecordUsage(ConnectionLog log, JsonObject body)
    {
        log.BytesIn = Number(body, "bytesIn");
        log.BytesOut = Number(body, "bytesOut");
        log.Seconds = (int)Number(body, "sessionDurationSeconds");
    }

    private static object TicketView(Ticket ticket)
    {
        var last = ticket.Messages[^1];
        var preview = string.IsNullOrWhiteSpace(last.Message) && last.Attachment is not null ? "Attachment" : last.Message;
        return new
        {
            ticket.Id, displayNumber = (10000 + ticket.Id).ToString(), ticket.Subject, ticket.Category, ticket.Priority, ticket.Status,
            lastMessagePreview = preview.Length > 100 ? preview[..100] + "..." : preview, lastMessageAt = last.CreatedAt, ticket.CreatedAt
        };
    }

    private static object MessageView(TicketMessage message) => new
    {
        message.Id, message.Message, message.IsStaff, hasAttachment = message.Attachment is not null,
        attachmentUrl = message.AttachmentName, message.CreatedAt
    };

    private static async Task<(string? Name, byte[]? Bytes)> ReadAttachmentAsync(IFormCollection form)
    {
        var file = form.Files["attachment"];
        if (file is null)
        {
            return (null, null);
        }

        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (file.FileName, buffer.ToArray());
    }
}
