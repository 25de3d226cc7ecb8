namespace GalteTia.Desktop.Tests;

[Collection(BackendCollection.Name)]
public sealed class ConnectionApiTests(BackendFixture backend)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Catalog_ListsOnlyServersOfTheProtocol_XrayMeansVlessReality()
    {
        var (client, _, _) = await backend.SignUpAsync();

        var vless = await client.GetServerCatalogAsync("xray", None);
        var wireguard = await client.GetServerCatalogAsync("wireguard", None);

        // Assert.Equal compares the sequences in order, so the "xray" catalogue must list servers
        // 1 and 2 in exactly that order.
        Assert.Equal(new[] { 1, 2 }, vless.Select(server => server.Id));
        Assert.All(vless, server => Assert.True(server.SupportsProtocol("vless")));
        Assert.Equal("Paris WG", Assert.Single(wireguard).Name);
        Assert.True(vless.Single(server => server.Id == 2).IsPremium);
    }

    [Fact]
    public async Task Connect_Config_Heartbeat_Disconnect_AreRecordedOnTheLog()
    {
        var (client, _, token) = await backend.SignUpAsync();

        // Server 1 is not premium, so a free account may start it. The returned log id ties the
        // later heartbeat and disconnect calls to this session.
        var start = await client.StartConnectionAsync(1, "vless_reality", None);
        var config = await client.GetServerConfigAsync(start.Server.Id, start.Protocol, None);
        var identity = await client.GetNetworkIdentityAsync(None);
        // The log totals asserted below (4096, 2048, 31) come from the disconnect call, not from
        // this heartbeat. The heartbeat supplies only the count of 1 and the ping of 40, its
        // fourth number.
        await client.SendHeartbeatAsync(start.ConnectionLogId!.Value, 2048, 1024, 25, 40, 5, 0, None);
        await client.DisconnectAsync(start.ConnectionLogId.Value, 4096, 2048, 31, None);

        Assert.Equal("vless_reality", start.Protocol);
        Assert.Equal("127.0.0.1", config.EndpointHost);
        Assert.Equal(8443, config.Port);
        Assert.True(Guid.TryParse(config.UserId, out _));
        Assert.Equal("Germany", identity.CountryName);
        var log = Assert.Single(backend.Backend.State.Logs(backend.AccountOf(token)));
        Assert.Equal((4096L, 2048L, 31, 1, 40), (log.BytesIn, log.BytesOut, log.Seconds, log.Heartbeats, log.PingMs));
        Assert.NotNull(log.EndedAt);
        // Once the disconnect has closed the log, another heartbeat on it is refused with a
        // message containing "ended".
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.SendHeartbeatAsync(start.ConnectionLogId.Value, 1, 1, 1, 1, 1, 0, None));
        Assert.Contains("ended", closed.Message);
    }

    [Fact]
    public async Task Connect_PremiumServer_RefusedOnFreeAccount_AllowedOncePaid()
    {
        var (client, _, _) = await backend.SignUpAsync();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartConnectionAsync(2, "vless_reality", None));
        // The config endpoint applies the same premium check as starting a connection, with the
        // same message.
        var configRefused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetServerConfigAsync(2, "vless_reality", None));
        // MakePremiumAsync pays for plan 2 in-process through MarkPaid, and after that the same
        // premium server is allowed.
        await backend.MakePremiumAsync(client);
        var allowed = await client.StartConnectionAsync(2, "vless_reality", None);

        Assert.Equal("This server requires a premium plan.", refused.Message);
        Assert.Equal(refused.Message, configRefused.Message);
        Assert.Equal(2, allowed.Server.Id);
    }

    [Fact]
    public async Task Connect_WithoutServer_PicksTheFirstEligible_AndIdentityFollowsTheLog()
    {
        var (client, _, _) = await backend.SignUpAsync();
        // Before any connection the identity has an empty country. After the start call it follows
        // the server recorded on the log, here DE.
        var before = await client.GetNetworkIdentityAsync(None);

        // A null server id leaves the choice to the backend, which is expected to pick server 1.
        // "vless" is accepted here as a protocol name along with "vless_reality".
        var start = await client.StartConnectionAsync(null, "vless", None);

        Assert.Equal(1, start.Server.Id);
        Assert.Equal("Germany", start.Server.CountryName);
        Assert.Equal(string.Empty, before.CountryName);
        Assert.Equal("DE", (await client.GetNetworkIdentityAsync(None)).CountryCode);
        // Server 3 is not in the vless list asserted in the catalogue test, so starting it over
        // vless_reality must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartConnectionAsync(3, "vless_reality", None));
    }

    [Fact]
    public async Task Requests_WithoutAValidToken_AreRefused()
    {
        // This client never calls SetAuthToken, so its request carries no valid token.
        var client = backend.NewClient();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetServerCatalogAsync("vless_reality", None));

        Assert.Equal("Unauthenticated.", refused.Message);
    }
}
