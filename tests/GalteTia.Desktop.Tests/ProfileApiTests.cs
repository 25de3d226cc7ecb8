/*
 * Tests subscriptions, checkout, direct payment intents, coupons, billing methods, notifications,
 * announcements, password change and device management on freshly signed-up accounts. No payment
 * completes through the API: the tests call backend State.MarkPaid with a subscription or intent
 * id, and only after that do the verify and sync calls report success. The expected values come
 * from seed.json: three plans, plan 2 "Premium Monthly" at 9.99, plan 3 "Premium Yearly" at 79.99,
 * the WELCOME20 coupon, the billing methods and one Windows announcement.
 */
namespace GalteTia.Desktop.Tests;

[Collection(BackendCollection.Name)]
public sealed class ProfileApiTests(BackendFixture backend)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Subscription_NewAccountIsFree_PaidCheckoutActivatesPremium_CancelKeepsItToExpiry()
    {
        var (client, _, _) = await backend.SignUpAsync();

        var free = await client.GetProfileSubscriptionDataAsync(None);
        // A free account has no subscription, so cancelling must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CancelSubscriptionAsync(None));
        // This buys plan 2 through stripe and marks it paid in-process.
        await backend.MakePremiumAsync(client);
        var premium = await client.GetProfileSubscriptionDataAsync(None);
        await client.CancelSubscriptionAsync(None);
        var cancelled = (await client.GetProfileSubscriptionDataAsync(None)).Overview;

        Assert.Equal(("Free", "free", false), (free.Overview.PlanName, free.Overview.PlanAccessLevel, free.Overview.HasActiveSubscription));
        Assert.Equal(3, free.Plans.Count);
        // Only a paid subscription's plan is current, so the payment center offers a paid plan.
        Assert.DoesNotContain(free.Plans, plan => plan.IsCurrent);
        Assert.Equal("Premium Monthly", premium.Plans.Single(plan => plan.IsCurrent).Name);
        // A freshly paid monthly plan reports 30 days left.
        Assert.Equal(("Premium Monthly", "premium", true, 30), (premium.Overview.PlanName, premium.Overview.PlanAccessLevel, premium.Overview.HasActiveSubscription, premium.Overview.DaysLeft));
        Assert.Equal(9.99m, premium.Overview.CurrentPrice);
        // Cancelling changes the status to "cancelled", but the subscription still counts as
        // active.
        Assert.Equal(("cancelled", true), (cancelled.CurrentStatus, cancelled.HasActiveSubscription));
    }

    [Fact]
    public async Task Checkout_StaysPendingUntilPaid_ThenPaymentAndInvoiceAreListed()
    {
        var (client, _, _) = await backend.SignUpAsync();

        // The test asks for "card" but expects the session's gateway to be "stripe", as asserted
        // below.
        var session = await client.StartBillingCheckoutAsync("card", 3, None);
        // The second argument is the session's subscription id and the reference is empty. The
        // status stays "pending" until MarkPaid is called.
        var pending = await client.VerifyCheckoutAsync(session.Gateway, session.SubscriptionId, string.Empty, None);
        backend.Backend.State.MarkPaid(session.SubscriptionId);
        var paid = await client.VerifyCheckoutAsync(session.Gateway, session.SubscriptionId, string.Empty, None);
        var payment = Assert.Single(await client.GetProfilePaymentsAsync(50, None));
        // The invoice URL is fetched with a plain HttpClient that sends no token, and the text it
        // returns must name the plan that was bought.
        var invoiceUrl = await client.GetPaymentInvoiceDownloadUrlAsync(payment.Uuid, None);
        using var http = new HttpClient();
        var invoice = await http.GetStringAsync(invoiceUrl);

        Assert.Equal("stripe", session.Gateway);
        Assert.Equal("pending", pending.Status);
        Assert.Equal("success", paid.Status);
        Assert.Equal(("Premium Yearly", 79.99m), (payment.PlanName, payment.Amount));
        Assert.Equal(payment.InvoiceDownloadUrl, invoiceUrl);
        Assert.Contains("Premium Yearly", invoice);
        // The gateway "alipay" for plan 2 and "paypal" for plan 1 are both expected to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartBillingCheckoutAsync("alipay", 2, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartBillingCheckoutAsync("paypal", 1, None));
    }

    [Fact]
    public async Task DirectIntent_RequiresActionUntilPaid_PaypalReferenceVerifies()
    {
        var (client, _, _) = await backend.SignUpAsync();

        // A wechat_pay intent starts as "requires_action", and a sync before payment returns a
        // next-action URL. MarkPaid also accepts intent ids, after which the sync reports
        // "succeeded".
        var intent = await client.CreateDirectBillingIntentAsync(2, "wechat_pay", None);
        var waiting = await client.SyncDirectBillingIntentAsync(intent.PaymentIntentId, None);
        backend.Backend.State.MarkPaid(intent.PaymentIntentId);
        var done = await client.SyncDirectBillingIntentAsync(intent.PaymentIntentId, None);
        var paypal = await client.StartBillingCheckoutAsync("paypal", 2, None);
        // For paypal the id goes in the reference argument and the session argument is empty, the
        // reverse of the card case above. The status is still pending because nothing marked it
        // paid.
        var paypalStatus = await client.VerifyCheckoutAsync("paypal", string.Empty, paypal.SubscriptionId, None);

        Assert.Equal("requires_action", intent.Status);
        Assert.False(string.IsNullOrWhiteSpace(waiting.NextActionUrl));
        Assert.Equal("succeeded", done.Status);
        Assert.Equal(("paypal", "pending"), (paypal.Gateway, paypalStatus.Status));
        // Only one payment is listed: the paid wechat intent.
        Assert.Single(await client.GetProfilePaymentsAsync(50, None));
        // Appending "x" turns the id into one the backend does not know, so the sync must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SyncDirectBillingIntentAsync(paypal.SubscriptionId + "x", None));
    }

    [Fact]
    public async Task Coupon_KnownCodeDiscountsThePlan_UnknownIsRefused()
    {
        var (client, _, _) = await backend.SignUpAsync();

        // The lower-case code is accepted and returned in upper case. 20% of 9.99 is 1.998, and
        // 9.99 minus 1.998 is 7.992, which is expected as 7.99.
        var preview = await client.ValidateCouponAsync(2, "welcome20", None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ValidateCouponAsync(2, "NOPE", None));

        Assert.Equal(("WELCOME20", 9.99m, 7.99m, 20m), (preview.Code, preview.OriginalPrice, preview.FinalPrice, preview.DiscountPercent));
    }

    [Fact]
    public async Task MethodsNotificationsAnnouncements_ComeFromStateAndDataFile()
    {
        var (client, _, _) = await backend.SignUpAsync();

        var methods = await client.GetBillingMethodsAsync("windows", None);
        var announcements = await client.GetProfileAnnouncementsAsync("windows", 20, None);
        var welcome = await client.GetProfileNotificationsAsync(50, None);
        await client.MarkAllNotificationsReadAsync(None);
        var read = await client.GetProfileNotificationsAsync(50, None);

        Assert.Contains(methods, method => method.Key == "wechat_pay" && method.IsEnabled);
        // "crypto" is listed as a method but is expected to be disabled.
        Assert.False(methods.Single(method => method.Key == "crypto").IsEnabled);
        Assert.Equal("New servers in Asia", Assert.Single(announcements).Title);
        // A new account starts with exactly one notification, unread, and marking all as read
        // clears it.
        Assert.True(Assert.Single(welcome).IsUnread);
        Assert.False(Assert.Single(read).IsUnread);
    }

    [Fact]
    public async Task ChangePassword_ChecksTheCurrentOne_AndTheNewOneSignsIn()
    {
        var (client, email, _) = await backend.SignUpAsync();

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.ChangePasswordAsync("Wrong#1234", "Better#456", "Better#456", None));
        // The backend checks that the new password matches its confirmation, and refuses with a
        // message that mentions the confirmation.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.ChangePasswordAsync(BackendFixture.Password, "Better#456", "Better#457", None));
        await client.ChangePasswordAsync(BackendFixture.Password, "Better#456", "Better#456", None);

        Assert.Equal("The current password is incorrect.", wrong.Message);
        Assert.Contains("confirmation", mismatch.Message);
        // After the change the old password fails. The new one signs in, and the account gains a
        // "Password changed" notification.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync(email, BackendFixture.Password, None));
        client.SetAuthToken((await client.LoginAsync(email, "Better#456", None)).Token);
        Assert.Contains(await client.GetProfileNotificationsAsync(50, None), item => item.Title == "Password changed");
    }

    [Fact]
    public async Task Devices_MainDeviceLogsOutOthers_RevokedTokenIsRefused()
    {
        // The sign-up client gets a known device uuid, and the assertions expect this first device
        // to be the main one, able to manage the others.
        var mainDevice = Guid.NewGuid().ToString("D");
        var (main, email, _) = await backend.SignUpAsync(mainDevice);
        var laptop = backend.NewClient();
        laptop.SetAuthToken((await laptop.LoginAsync(email, BackendFixture.Password, None)).Token);
        var tablet = backend.NewClient();
        tablet.SetAuthToken((await tablet.LoginAsync(email, BackendFixture.Password, None)).Token);

        var listed = await main.GetProfileConnectedDevicesAsync(None);
        // The tablet signed in last, so it is expected to have the highest id among the entries
        // that are neither the main device nor the current one.
        var tabletEntry = listed.Devices.Single(device => !device.IsMain && !device.IsCurrent && device.Id == listed.Devices.Max(item => item.Id));
        var fromLaptop = await Assert.ThrowsAsync<InvalidOperationException>(() => laptop.RevokeOtherSessionsAsync(None));
        await main.RevokeDeviceSessionAsync(tabletEntry.Id, None);
        // Revoking the session you are using is refused, with a message containing "using".
        var self = await Assert.ThrowsAsync<InvalidOperationException>(() => main.RevokeDeviceSessionAsync(listed.Devices.Single(d => d.IsCurrent).Id, None));
        // Only the laptop is still active besides the main device, so one session is revoked.
        // Afterwards 1 device is active and 3 are listed in total, so revoked devices still count
        // in the total.
        var revoked = await main.RevokeOtherSessionsAsync(None);
        var summary = await main.GetProfileDeviceSummaryAsync(None);

        Assert.Equal((3, 3, true), (listed.Summary.ActiveDevices, listed.Summary.TotalDevices, listed.Summary.CanManageOtherDevices));
        Assert.True(tabletEntry.CanLogout);
        Assert.Contains("main device", fromLaptop.Message);
        Assert.Contains("using", self.Message);
        Assert.Equal(1, revoked);
        Assert.Equal((1, 3), (summary.ActiveDevices, summary.TotalDevices));
        // The tablet's token was revoked earlier, so its request now fails as unauthenticated.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => tablet.GetProfileDeviceSummaryAsync(None));
        Assert.Equal("Unauthenticated.", refused.Message);
    }
}
