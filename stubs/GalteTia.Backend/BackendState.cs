// Stand-in for the GalteTia backend: the in-memory accounts, sessions, connection logs, billing,
// notifications and tickets behind the routes in BackendHost.cs. Billing never takes money:
// checkouts and intents stay unpaid until a test's own call to MarkPaid.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GalteTia.Backend;

public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed record OutboxEmail(string To, string Subject, string Body, string Code);

public sealed record DeviceInfo(string DeviceName = "", string DeviceUuid = "", string Platform = "", string AppVersion = "", string LanguageCode = "");

public sealed class Account
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public string Email { get; init; } = "";
    public byte[] Salt { get; set; } = [];
    public byte[] PasswordHash { get; set; } = [];
    public bool Verified { get; set; }
    public string VlessUserId { get; } = Guid.NewGuid().ToString("D");
    public int PlanId { get; set; }
    public string SubscriptionStatus { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public string MainDeviceUuid { get; set; } = "";
}

public sealed class Session
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public string Token { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
    public DateTimeOffset LastSeenAt { get; set; }
    public bool Revoked { get; set; }
}

public sealed record Challenge(string Id, int AccountId, string Code, DateTimeOffset ExpiresAt);

public sealed class ConnectionLog
{
    public long Id { get; init; }
    public int AccountId { get; init; }
    public SeedServer Server { get; init; } = null!;
    public string Protocol { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public int Seconds { get; set; }
    public int Heartbeats { get; set; }
    public int PingMs { get; set; }
    public int JitterMs { get; set; }
    public double PacketLossPercent { get; set; }
}

public sealed class Purchase
{
    public string Reference { get; init; } = "";
    public int AccountId { get; init; }
    public SeedPlan Plan { get; init; } = null!;
    public string Gateway { get; init; } = "";
    public bool Paid { get; set; }
}

public sealed record Payment(string Uuid, int AccountId, string PlanName, decimal Amount, string Currency, string Gateway, DateTimeOffset PaidAt);

public sealed class Notification
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string Status { get; set; } = "unread";
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class Ticket
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public string Subject { get; init; } = "";
    public string Category { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Status { get; set; } = "open";
    public DateTimeOffset CreatedAt { get; init; }
    public List<TicketMessage> Messages { get; } = new();
}

public sealed record TicketMessage(int Id, string Message, bool IsStaff, string? AttachmentName, byte[]? Attachment, DateTimeOffset CreatedAt);

public sealed class BackendState(Seed seed)
{
    private readonly object _gate = new();
    private readonly List<Account> _accounts = new();
    private readonly List<Session> _sessions = new();
    private readonly List<Challenge> _challenges = new();
    private readonly List<ConnectionLog> _logs = new();
    private readonly List<Purchase> _purchases = new();
    private readonly List<Payment> _payments = new();
    private readonly List<Notification> _notifications = new();
    private readonly List<Ticket> _tickets = new();
    private int _nextId = 1;

    public Seed Seed { get; } = seed;

    /// <summary>
    /// Every email the stand-in "sent"; each is also written to the console.
    /// </summary>
    public List<OutboxEmail> Outbox { get; } = new();

    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(10);

    private SeedPlan FreePlan => Seed.Plans.First(plan => plan.Price == 0);

    public object Register(string name, string email, string password, string confirmation)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                throw new ApiError(422, "A name and a valid email are required.");
            }

            if (_accounts.Any(account => account.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiError(422, "The email has already been taken.");
            }

            CheckNewPassword(password, confirmation);
            var created = new Account { Id = _nextId++, Name = name.Trim(), Email = email.Trim().ToLowerInvariant(), PlanId = FreePlan.Id };
            SetPassword(created, password);
            _accounts.Add(created);
            return new { verification = IssueChallenge(created, "Your account was created. Enter the code we emailed you.") };
        }
    }

    /// <summary>
    /// An unverified account gets a fresh code instead of a token.
    /// </summary>
    public object Login(string email, string password, DeviceInfo? device)
    {
        lock (_gate)
        {
            var account = _accounts.FirstOrDefault(item => item.Email.Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null || !PasswordMatches(account, password))
            {
                throw new ApiError(401, "Invalid credentials");
            }

            return account.Verified
                ? OpenSession(account, device)
                : new { verification = IssueChallenge(account, "Verify your email to finish signing in. We sent you a new code.") };
        }
    }

    public object VerifyEmail(string challengeId, string code, DeviceInfo? device)
    {
        lock (_gate)
        {
            var challenge = FindChallenge(challengeId);
            if (challenge.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                throw new ApiError(422, "The verification code has expired. Request a new code.");
            }

            if (!string.Equals(challenge.Code, (code ?? "").Trim(), StringComparison.Ordinal))
            {
                throw new ApiError(422, "The verification code is invalid.");
            }

            _challenges.Remove(challenge);
            var account = _accounts.First(item => item.Id == challenge.AccountId);
            if (!account.Verified)
            {
                account.Verified = true;
                Notify(account.Id, "Welcome to GalteTia", "Your email is verified and your account is ready.");
            }

            return OpenSession(account, device);
        }
    }

    public object ResendEmail(string challengeId)
    {
        lock (_gate)
        {
            var challenge = FindChallenge(challengeId);
            _challenges.Remove(challenge);
            return IssueChallenge(_accounts.First(item => item.Id == challenge.AccountId), "We sent you a new verification code.");
        }
    }

    public object ForgotPassword(string email)
    {
        lock (_gate)
        {
            if (Seed.RuntimeSettings["passwordResetEnabled"]?.GetValue<bool>() == false)
            {
                throw new ApiError(403, "Password reset is currently unavailable.");
            }

            var account = _accounts.FirstOrDefault(item => item.Email.Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is not null)
            {
                Send(account.Email, "Reset your GalteTia password", "Use this code to choose a new password", NewCode());
            }

            return new { message = "If an account exists for that email, we sent password reset instructions." };
        }
    }

    public (Account Account, Session Session) Authenticate(string? authorization)
    {
        lock (_gate)
        {
            var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..].Trim() : "";
            var session = _sessions.FirstOrDefault(item => !item.Revoked && item.Token.Length > 0 && item.Token == token)
                          ?? throw new ApiError(401, "Unauthenticated.");
            session.LastSeenAt = DateTimeOffset.UtcNow;
            return (_accounts.First(item => item.Id == session.AccountId), session);
        }
    }

    public bool IsPremium(Account account) =>
        PlanOf(account).AccessLevel == "premium" && account.ExpiresAt > DateTimeOffset.UtcNow;

    public object ServerView(SeedServer server) => new
    {
        server.Id, server.Name, server.CountryName, server.CountryCode, server.CountryDisplayName, server.FlagEmoji,
        server.Host, server.IpAddress, server.IsPremium, server.Protocols
    };

    public IEnumerable<object> Catalog(string protocol) =>
        Seed.Servers.Where(server => Supports(server, protocol)).Select(ServerView);

    /// <summary>
    /// With no server id the first server the account may use is chosen. A premium server is
    /// refused to an account without an active paid plan.
    /// </summary>
    public object StartConnection(Account account, int? serverId, string protocol)
    {
        lock (_gate)
        {
            var normalized = NormalizeProtocol(protocol);
            var server = serverId is null
                ? Seed.Servers.FirstOrDefault(item => Supports(item, normalized) && (!item.IsPremium || IsPremium(account)))
                  ?? throw new ApiError(404, "No eligible server is available for your plan.")
                : CheckServerAccess(account, serverId.Value, normalized);
            var log = new ConnectionLog { Id = _nextId++, AccountId = account.Id, Server = server, Protocol = normalized, StartedAt = DateTimeOffset.UtcNow };
            _logs.Add(log);
            return new { server = ServerView(server), protocol = normalized, connectionLogId = log.Id };
        }
    }

    public object ServerConfig(Account account, int serverId, string protocol)
    {
        var server = CheckServerAccess(account, serverId, NormalizeProtocol(protocol));
        return new
        {
            endpointHost = server.Host, port = server.Port, userId = account.VlessUserId, flow = server.Flow,
            publicKey = server.PublicKey, shortId = server.ShortId, serverName = server.ServerName, fingerprint = server.Fingerprint
        };
    }

    public ConnectionLog OpenLog(Account account, long id)
    {
        lock (_gate)
        {
            var log = _logs.FirstOrDefault(item => item.Id == id && item.AccountId == account.Id)
                      ?? throw new ApiError(404, "Connection not found.");
            return log.EndedAt is null ? log : throw new ApiError(422, "The connection has already ended.");
        }
    }

    public ConnectionLog? ActiveLog(Account account)
    {
        lock (_gate)
        {
            return _logs.LastOrDefault(item => item.AccountId == account.Id && item.EndedAt is null);
        }
    }

    public IReadOnlyList<ConnectionLog> Logs(Account account)
    {
        lock (_gate)
        {
            return _logs.Where(item => item.AccountId == account.Id).ToList();
        }
    }

    public object SubscriptionData(Account account)
    {
        lock (_gate)
        {
            var plan = PlanOf(account);
            var paid = plan.Price > 0;
            var daysLeft = account.ExpiresAt is { } expires ? Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays)) : 0;
            return new
            {
                overview = new
                {
                    planName = plan.Name, daysLeft, maxDevices = plan.MaxDevices, planAccessLevel = plan.AccessLevel,
                    hasActiveSubscription = paid && IsPremium(account), hasCurrentSubscription = paid,
                    currentPlanName = paid ? plan.Name : "", currentStatus = paid ? account.SubscriptionStatus : "",
                    currentBillingCycle = paid ? plan.BillingCycle : "", currentPrice = paid ? plan.Price : (decimal?)null,
                    currentCurrency = paid ? plan.Currency : "", currentExpiresAt = paid ? account.ExpiresAt : null,
                    currentDaysLeft = paid ? daysLeft : (int?)null
                },
                plans = Seed.Plans.Select(item => new { item.Id, item.Name, item.Price, item.Currency, item.BillingCycle, isCurrent = paid && item.Id == plan.Id })
            };
        }
    }

    public void CancelSubscription(Account account)
    {
        lock (_gate)
        {
            if (!IsPremium(account) || account.SubscriptionStatus != "active")
            {
                throw new ApiError(422, "There is no active subscription to cancel.");
            }

            account.SubscriptionStatus = "cancelled";
            Notify(account.Id, "Subscription cancelled", $"Your plan stays active until {account.ExpiresAt:yyyy-MM-dd}.");
        }
    }

    public void ChangePassword(Account account, string current, string password, string confirmation)
    {
        lock (_gate)
        {
            if (!PasswordMatches(account, current))
            {
                throw new ApiError(422, "The current password is incorrect.");
            }

            CheckNewPassword(password, confirmation);
            SetPassword(account, password);
            Notify(account.Id, "Password changed", "Your account password was changed.");
        }
    }

    /// <summary>
    /// The devices are the account's sign-in sessions, one per device; the first device to sign in
    /// is the main one and the only one that may log others out.
    /// </summary>
    public object Devices(Account account, Session current, bool withList)
    {
        lock (_gate)
        {
            var sessions = _sessions.Where(item => item.AccountId == account.Id).ToList();
            var summary = new
            {
                activeDevices = sessions.Count(item => !item.Revoked),
                totalDevices = sessions.Count,
                canManageOtherDevices = current.Device.DeviceUuid == account.MainDeviceUuid
            };
            if (!withList)
            {
                return summary;
            }

            var devices = sessions.Select(item => new
            {
                item.Id, item.Device.DeviceName, item.Device.Platform, item.LastSeenAt,
                isCurrent = item.Id == current.Id, isMain = item.Device.DeviceUuid == account.MainDeviceUuid, isActive = !item.Revoked,
                canLogout = item.Id != current.Id && item.Device.DeviceUuid != account.MainDeviceUuid && !item.Revoked
            });
            return new { summary, devices };
        }
    }

    public int RevokeDevices(Account account, Session current, int? deviceId)
    {
        lock (_gate)
        {
            if (current.Device.DeviceUuid != account.MainDeviceUuid)
            {
                throw new ApiError(403, "Only your main device can log out other devices.");
            }

            var targets = _sessions.Where(item => item.AccountId == account.Id && !item.Revoked && item.Id != current.Id).ToList();
            if (deviceId is { } id)
            {
                if (id == current.Id)
                {
                    throw new ApiError(422, "You cannot log out the device you are using.");
                }

                targets = targets.Where(item => item.Id == id).ToList();
                if (targets.Count == 0)
                {
                    throw new ApiError(404, "Device not found.");
                }
            }

            targets.ForEach(item => item.Revoked = true);
            return targets.Count;
        }
    }

    public IEnumerable<Payment> Payments(Account account, int limit)
    {
        lock (_gate)
        {
            return _payments.Where(item => item.AccountId == account.Id).OrderByDescending(item => item.PaidAt).Take(limit).ToList();
        }
    }

    public Payment FindPayment(string uuid) =>
        _payments.FirstOrDefault(item => item.Uuid == uuid) ?? throw new ApiError(404, "Payment not found.");

    public IEnumerable<Notification> Notifications(Account account, int limit, bool markRead)
    {
        lock (_gate)
        {
            var items = _notifications.Where(item => item.AccountId == account.Id).OrderByDescending(item => item.Id).ToList();
            if (markRead)
            {
                items.ForEach(item => item.Status = "read");
            }

            return items.Take(limit).ToList();
        }
    }

    public object Coupon(int planId, string code)
    {
        var plan = FindPlan(planId);
        var coupon = Seed.Coupons.FirstOrDefault(item => item.Code.Equals((code ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                     ?? throw new ApiError(422, "The coupon code is invalid.");
        var final = Math.Round(plan.Price * (100 - coupon.DiscountPercent) / 100, 2);
        return new { code = coupon.Code, planName = plan.Name, coupon.DiscountPercent, originalPrice = plan.Price, finalPrice = final, plan.Currency };
    }

    /// <summary>
    /// Opens an unpaid checkout (card/stripe/paypal) or direct intent (alipay/wechat_pay).
    /// </summary>
    public Purchase StartPurchase(Account account, int planId, string gateway, bool direct)
    {
        lock (_gate)
        {
            var normalized = (gateway ?? "").Trim().ToLowerInvariant();
            var allowed = direct ? new[] { "alipay", "wechat_pay" } : new[] { "card", "stripe", "paypal" };
            if (!allowed.Contains(normalized))
            {
                throw new ApiError(422, "This payment method is not available for this checkout.");
            }

            var plan = FindPlan(planId);
            if (plan.Price <= 0)
            {
                throw new ApiError(422, "The free plan needs no payment.");
            }

            // Cards are processed by Stripe, so a card checkout answers as a Stripe session.
            var purchase = new Purchase
            {
                Reference = (direct ? "pi_" : normalized == "paypal" ? "I-" : "cs_") + Guid.NewGuid().ToString("N"),
                AccountId = account.Id,
                Plan = plan,
                Gateway = normalized == "card" ? "stripe" : normalized
            };
            _purchases.Add(purchase);
            return purchase;
        }
    }

    public Purchase FindPurchase(Account account, string reference)
    {
        lock (_gate)
        {
            return _purchases.FirstOrDefault(item => item.AccountId == account.Id && item.Reference == reference)
                   ?? throw new ApiError(404, "Checkout not found.");
        }
    }

    /// <summary>
    /// Only for a test's own in-process call: marks a checkout or intent paid, records the
    /// payment and activates the plan.
    /// </summary>
    public void MarkPaid(string reference)
    {
        lock (_gate)
        {
            var purchase = _purchases.First(item => item.Reference == reference);
            if (purchase.Paid)
            {
                return;
            }

            purchase.Paid = true;
            var account = _accounts.First(item => item.Id == purchase.AccountId);
            account.PlanId = purchase.Plan.Id;
            account.SubscriptionStatus = "active";
            account.ExpiresAt = DateTimeOffset.UtcNow.AddDays(purchase.Plan.DurationDays);
            _payments.Add(new Payment(Guid.NewGuid().ToString("D"), account.Id, purchase.Plan.Name, purchase.Plan.Price, purchase.Plan.Currency, purchase.Gateway, DateTimeOffset.UtcNow));
            Notify(account.Id, "Payment received", $"Thank you! {purchase.Plan.Name} is now active.");
        }
    }

    public IEnumerable<Ticket> Tickets(Account account)
    {
        lock (_gate)
        {
            return _tickets.Where(item => item.AccountId == account.Id).OrderByDescending(item => item.Id).ToList();
        }
    }

    public Ticket FindTicket(Account account, int id)
    {
        lock (_gate)
        {
            return _tickets.FirstOrDefault(item => item.Id == id && item.AccountId == account.Id)
                   ?? throw new ApiError(404, "Ticket not found.");
        }
    }

    public Ticket CreateTicket(Account account, string subject, string category, string priority, string message, string? attachmentName, byte[]? attachment)
    {
        lock (_gate)
        {
            if ((subject ?? "").Trim().Length < 3 || (message ?? "").Trim().Length < 5)
            {
                throw new ApiError(422, "A subject of 3 and a message of 5 characters are required.");
            }

            var ticket = new Ticket
            {
                Id = _nextId++, AccountId = account.Id, Subject = subject!.Trim(), CreatedAt = DateTimeOffset.UtcNow,
                Category = string.IsNullOrWhiteSpace(category) ? "technical" : category.Trim().ToLowerInvariant(),
                Priority = string.IsNullOrWhiteSpace(priority) ? "medium" : priority.Trim().ToLowerInvariant()
            };
            ticket.Messages.Add(new TicketMessage(_nextId++, message!.Trim(), false, attachmentName, attachment, DateTimeOffset.UtcNow));
            _tickets.Add(ticket);
            return ticket;
        }
    }

    /// <summary>
    /// A reply on a closed or resolved ticket reopens it.
    /// </summary>
    public TicketMessage Reply(Account account, int ticketId, string message, string? attachmentName, byte[]? attachment)
    {
        var ticket = FindTicket(account, ticketId);
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(message) && attachment is null)
            {
                throw new ApiError(422, "A message or an attachment is required.");
            }

            var created = new TicketMessage(_nextId++, (message ?? "").Trim(), false, attachmentName, attachment, DateTimeOffset.UtcNow);
            ticket.Messages.Add(created);
            if (ticket.Status is "closed" or "resolved")
            {
                ticket.Status = "open";
            }

            return created;
        }
    }

    public static string NormalizeProtocol(string? protocol)
    {
        var value = (protocol ?? "").Trim().ToLowerInvariant();
        return value is "xray" or "vless" ? "vless_reality" : value;
    }

    private static bool Supports(SeedServer server, string protocol) =>
        server.Protocols.Any(item => NormalizeProtocol(item) == NormalizeProtocol(protocol));

    private SeedServer CheckServerAccess(Account account, int serverId, string protocol)
    {
        var server = Seed.Servers.FirstOrDefault(item => item.Id == serverId) ?? throw new ApiError(404, "Server not found.");
        if (!Supports(server, protocol))
        {
            throw new ApiError(422, "This server does not support the selected protocol.");
        }

        return !server.IsPremium || IsPremium(account) ? server : throw new ApiError(403, "This server requires a premium plan.");
    }

    private SeedPlan PlanOf(Account account) =>
        account.ExpiresAt is null || account.ExpiresAt > DateTimeOffset.UtcNow ? FindPlan(account.PlanId) : FreePlan;

    private SeedPlan FindPlan(int planId) =>
        Seed.Plans.FirstOrDefault(item => item.Id == planId) ?? throw new ApiError(404, "Plan not found.");

    private Challenge FindChallenge(string challengeId) =>
        _challenges.FirstOrDefault(item => item.Id == challengeId) ?? throw new ApiError(422, "Verification request not found. Please sign in again.");

    private object IssueChallenge(Account account, string message)
    {
        _challenges.RemoveAll(item => item.AccountId == account.Id);
        var challenge = new Challenge(Guid.NewGuid().ToString("N"), account.Id, NewCode(), DateTimeOffset.UtcNow.Add(CodeLifetime));
        _challenges.Add(challenge);
        Send(account.Email, "Your GalteTia verification code", "Your verification code", challenge.Code);
        return new { challengeId = challenge.Id, email = account.Email, message, expiresAt = challenge.ExpiresAt };
    }

    /// <summary>
    /// A second sign-in from the same device renews that device's session instead of adding one.
    /// </summary>
    private object OpenSession(Account account, DeviceInfo? device)
    {
        device ??= new DeviceInfo();
        var session = _sessions.FirstOrDefault(item => item.AccountId == account.Id && item.Device.DeviceUuid == device.DeviceUuid);
        if (session is null)
        {
            session = new Session { Id = _nextId++, AccountId = account.Id };
            _sessions.Add(session);
        }

        if (string.IsNullOrEmpty(account.MainDeviceUuid))
        {
            account.MainDeviceUuid = device.DeviceUuid;
        }

        session.Device = device;
        session.Revoked = false;
        session.LastSeenAt = DateTimeOffset.UtcNow;
        session.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        return new { token = session.Token, userEmail = account.Email, userName = account.Name };
    }

    private void Notify(int accountId, string title, string message) =>
        _notifications.Add(new Notification { Id = _nextId++, AccountId = accountId, Title = title, Message = message, CreatedAt = DateTimeOffset.UtcNow });

    private void Send(string to, string subject, string body, string code)
    {
        lock (Outbox)
        {
            Outbox.Add(new OutboxEmail(to, subject, $"{body}: {code}", code));
        }

        Console.WriteLine($"[email] to {to}: {subject}: {code}");
    }

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private static void CheckNewPassword(string password, string confirmation)
    {
        password ??= "";
        if (password.Trim().Length < 8 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit))
        {
            throw new ApiError(422, "The password must be at least 8 characters with a letter and a number.");
        }

        if (password != confirmation)
        {
            throw new ApiError(422, "The password confirmation does not match.");
        }
    }

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = Rfc2898DeriveBytes.Pbkdf2(password, account.Salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    private static bool PasswordMatches(Account account, string password) =>
        CryptographicOperations.FixedTimeEquals(
            account.PasswordHash,
            Rfc2898DeriveBytes.Pbkdf2(password ?? "", account.Salt, 100_000, HashAlgorithmName.SHA256, 32));
}
