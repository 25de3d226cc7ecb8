using GalteTia.Backend;
using GalteTia.Desktop.App.Config;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Models;
using GalteTia.Desktop.App.Services;

namespace GalteTia.Desktop.Tests;

/// <summary>
/// One backend stand-in on 127.0.0.1 for the whole run; each test signs up its own account.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public const string Password = "Secret#123";

    public BackendHost Backend { get; private set; } = null!;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        Backend = BackendHost.Create("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"));
        await Backend.App.StartAsync();
        BaseUrl = Backend.App.Urls.First();
    }

    public async Task DisposeAsync() => await Backend.App.DisposeAsync();

    public ApiClient NewClient(string? deviceUuid = null) =>
        new(new AppSettings { ApiBaseUrl = BaseUrl }, new DeviceIdentity("Test PC", deviceUuid ?? Guid.NewGuid().ToString("D"), "windows", "1.0.0", "en"));

    public string LastCodeFor(string email)
    {
        lock (Backend.State.Outbox)
        {
            return Backend.State.Outbox.Last(mail => mail.To == email).Code;
        }
    }

    /// <summary>
    /// Register, read the emailed code, verify: the way the app signs a new user in.
    /// </summary>
    public async Task<(ApiClient Client, string Email, string Token)> SignUpAsync(string? deviceUuid = null)
    {
        var client = NewClient(deviceUuid);
        var email = $"user{Guid.NewGuid():N}@example.com";
        var required = await Assert.ThrowsAsync<VerificationRequiredException>(
            () => client.RegisterAsync("Test User", email, Password, Password, CancellationToken.None));
        var session = await client.VerifyEmailOtpAsync(required.Verification.ChallengeId, LastCodeFor(email), CancellationToken.None);
        client.SetAuthToken(session.Token);
        return (client, email, session.Token);
    }

    public Account AccountOf(string token) => Backend.State.Authenticate("Bearer " + token).Account;

    /// <summary>
    /// Buys the monthly premium plan and marks it paid the only way billing allows: in-process.
    /// </summary>
    public async Task MakePremiumAsync(ApiClient client)
    {
        var checkout = await client.StartBillingCheckoutAsync("stripe", 2, CancellationToken.None);
        Backend.State.MarkPaid(checkout.SubscriptionId);
    }
}

[CollectionDefinition(Name)]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
    public const string Name = "backend";
}
