/*
 * Drives the desktop ApiClient against the shared backend from the collection fixture, covering
 * sign-up with emailed one-time codes, login, code resend and expiry, password reset, and the
 * runtime settings and content read from seed.json. Each test builds its email from a fresh Guid,
 * so accounts never clash on the one backend. Codes are read straight from the backend's Outbox
 * through LastCodeFor, so each verify call must follow the register, login or resend call that
 * mailed its code. Two tests change shared backend state (CodeLifetime and RuntimeSettings) and
 * put it back in finally blocks so that later tests see the usual values.
 */
using GalteTia.Desktop.App.Infrastructure;
using System.Text.Json.Nodes;

namespace GalteTia.Desktop.Tests;

/// <summary>
/// Every class in this collection shares the one BackendFixture instance, and xUnit does not run
/// tests of the same collection in parallel.
/// </summary>
[Collection(BackendCollection.Name)]
public sealed class AuthApiTests(BackendFixture backend)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Register_SendsCode_VerifyingItSignsIn()
    {
        var client = backend.NewClient();
        var email = $"new{Guid.NewGuid():N}@example.com";

        // Registration returns no session: the client reports that the email needs verifying by
        // throwing VerificationRequiredException, whose Verification carries the challenge id, the
        // email and the expiry.
        var required = await Assert.ThrowsAsync<VerificationRequiredException>(
            () => client.RegisterAsync("Ada", email, BackendFixture.Password, BackendFixture.Password, None));
        // LastCodeFor takes the newest mail to this address, which is the one the register call
        // just sent.
        var code = backend.LastCodeFor(email);
        var session = await client.VerifyEmailOtpAsync(required.Verification.ChallengeId, code, None);

        Assert.Equal(email, required.Verification.Email);
        Assert.True(required.Verification.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Matches("^[0-9]{6}$", code);
        Assert.False(string.IsNullOrWhiteSpace(session.Token));
        Assert.Equal("Ada", session.UserName);
        // The token has to be set on the client before the profile call, so the non-null result
        // shows that the backend accepts the new session.
        client.SetAuthToken(session.Token);
        Assert.NotNull(await client.GetProfileSubscriptionDataAsync(None));
    }

    [Fact]
    public async Task Register_TakenEmailAndWrongPassword_AreRefusedWithTheServerMessage()
    {
        // SignUpAsync has already registered and verified this email, so registering it again
        // takes the taken-email path.
        var (client, email, _) = await backend.SignUpAsync();

        var taken = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.RegisterAsync("Twin", email, BackendFixture.Password, BackendFixture.Password, None));
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync(email, "Wrong#1234", None));

        // The client puts the server's message text into the exception, so these strings must
        // match the backend's wording exactly.
        Assert.Equal("The email has already been taken.", taken.Message);
        Assert.Equal("Invalid credentials", wrong.Message);
        // A correct login still succeeds after the two refused attempts above.
        Assert.False(string.IsNullOrWhiteSpace((await client.LoginAsync(email, BackendFixture.Password, None)).Token));
    }

    [Fact]
    public async Task Verify_WrongOrReplacedCode_IsRefused_ResentCodeWorks()
    {
        var client = backend.NewClient();
        var email = $"resend{Guid.NewGuid():N}@example.com";
        var first = (await Assert.ThrowsAsync<VerificationRequiredException>(
            () => client.RegisterAsync("Bo", email, BackendFixture.Password, BackendFixture.Password, None))).Verification;
        var firstCode = backend.LastCodeFor(email);
        // The guess is "000000" unless that happens to be the real code, in which case it is
        // "000001", so the guess can never be right.
        var wrongCode = firstCode == "000000" ? "000001" : "000000";

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.VerifyEmailOtpAsync(first.ChallengeId, wrongCode, None));
        var resent = await client.ResendEmailOtpAsync(first.ChallengeId, None);
        // Resending replaces the challenge, so the first challenge id is no longer found and even
        // its correct code is refused.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => client.VerifyEmailOtpAsync(first.ChallengeId, firstCode, None));
        // The resend mailed a fresh code, so it is now the newest Outbox entry for this address.
        var session = await client.VerifyEmailOtpAsync(resent.ChallengeId, backend.LastCodeFor(email), None);

        Assert.Equal("The verification code is invalid.", wrong.Message);
        Assert.NotEqual(first.ChallengeId, resent.ChallengeId);
        Assert.Contains("not found", stale.Message);
        Assert.False(string.IsNullOrWhiteSpace(session.Token));
    }

    [Fact]
    public async Task Login_UnverifiedAccount_GetsANewCodeInsteadOfAToken()
    {
        var client = backend.NewClient();
        var email = $"later{Guid.NewGuid():N}@example.com";
        await Assert.ThrowsAsync<VerificationRequiredException>(
            () => client.RegisterAsync("Cy", email, BackendFixture.Password, BackendFixture.Password, None));

        // Logging in to an unverified account throws the same exception as registering, with a
        // challenge for the same email, instead of returning a token.
        var again = await Assert.ThrowsAsync<VerificationRequiredException>(() => client.LoginAsync(email, BackendFixture.Password, None));

        Assert.Equal(email, again.Verification.Email);
        Assert.False(string.IsNullOrWhiteSpace((await client.VerifyEmailOtpAsync(again.Verification.ChallengeId, backend.LastCodeFor(email), None)).Token));
    }

    [Fact]
    public async Task Verify_ExpiredCode_IsRefused()
    {
        var client = backend.NewClient();
        var email = $"expired{Guid.NewGuid():N}@example.com";
        // A zero lifetime makes every code expire as soon as it is issued. The backend is shared,
        // so the finally block sets the lifetime back to ten minutes for the tests that run later.
        backend.Backend.State.CodeLifetime = TimeSpan.Zero;
        try
        {
            var info = (await Assert.ThrowsAsync<VerificationRequiredException>(
                () => client.RegisterAsync("Di", email, BackendFixture.Password, BackendFixture.Password, None))).Verification;
            var expired = await Assert.ThrowsAsync<InvalidOperationException>(
                () => client.VerifyEmailOtpAsync(info.ChallengeId, backend.LastCodeFor(email), None));
            Assert.Contains("expired", expired.Message);
        }
        finally
        {
            backend.Backend.State.CodeLifetime = TimeSpan.FromMinutes(10);
        }
    }

    [Fact]
    public async Task PasswordReset_AnswersWithMessage_MailsKnownAccounts_RefusedWhenTurnedOff()
    {
        var (client, email, _) = await backend.SignUpAsync();
        // The Outbox holds every test's mail, and SignUpAsync has already mailed a code to this
        // address, so only the change in the count is compared.
        var mailsBefore = backend.Backend.State.Outbox.Count(mail => mail.To == email);

        var message = await client.RequestPasswordResetAsync(email, None);
        var unknown = await client.RequestPasswordResetAsync("nobody@example.com", None);

        // Known and unknown addresses get the same reply, so the reply does not tell whether an
        // account exists; only the known address receives a mail.
        Assert.Equal(message, unknown);
        Assert.Equal(mailsBefore + 1, backend.Backend.State.Outbox.Count(mail => mail.To == email));
        Assert.Contains(backend.Backend.State.Outbox, mail => mail.To == email && mail.Subject.Contains("Reset"));
    }

    [Fact]
    public async Task RuntimeSettingsAndContent_ComeFromTheDataFile_WithEnglishFallback()
    {
        var client = backend.NewClient();

        var settings = await client.GetDesktopRuntimeSettingsAsync("windows", None);
        var spanish = await client.GetManagedAppContentAsync("es", None);
        // No "fr" content is expected, so the test expects the English text back for that request.
        var fallback = await client.GetManagedAppContentAsync("fr", None);

        // These values come from seed.json, so editing that file can break these assertions.
        Assert.True(settings.PasswordResetEnabled);
        Assert.True(settings.SupportCenterVisible);
        Assert.Equal("1.0.0", settings.Release!.MinimumVersion);
        Assert.Equal("Política de privacidad", spanish.PrivacyTitle);
        Assert.Equal("Privacy Policy", fallback.PrivacyTitle);
        Assert.NotEmpty(fallback.SocialLinks);
    }

    [Fact]
    public async Task PasswordReset_TurnedOffInRuntimeSettings_IsRefused()
    {
        // This is the same JsonObject that the backend answers from, so changing a key takes
        // effect on the very next request. It is set back to true in finally because the other
        // tests expect reset to be on.
        var runtime = backend.Backend.State.Seed.RuntimeSettings;
        runtime["passwordResetEnabled"] = false;
        try
        {
            var client = backend.NewClient();
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                () => client.RequestPasswordResetAsync("someone@example.com", CancellationToken.None));
            Assert.Contains("unavailable", refused.Message);
            // The runtime settings endpoint reports the same switched-off flag that made the reset
            // request fail.
            Assert.False((await client.GetDesktopRuntimeSettingsAsync("windows", CancellationToken.None)).PasswordResetEnabled);
        }
        finally
        {
            runtime["passwordResetEnabled"] = true;
        }
    }
}
