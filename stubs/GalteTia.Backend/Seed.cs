// Stand-in for the GalteTia backend: the shape of seed.json, the data the stand-in starts from.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalteTia.Backend;

public sealed record SeedServer(
    int Id, string Name, string CountryName, string CountryCode, string CountryDisplayName, string FlagEmoji,
    string Host, string IpAddress, bool IsPremium, List<string> Protocols,
    int Port, string PublicKey, string ShortId, string ServerName, string Fingerprint, string Flow);

public sealed record SeedPlan(int Id, string Name, decimal Price, string Currency, string BillingCycle, string AccessLevel, int MaxDevices, int DurationDays);

public sealed record SeedCoupon(string Code, decimal DiscountPercent);

public sealed record SeedAnnouncement(int Id, string Title, string Body, List<string> Platforms, DateTimeOffset PublishedAt);

public sealed class Seed
{
    public JsonObject RuntimeSettings { get; set; } = new();
    public Dictionary<string, JsonObject> Content { get; set; } = new();
    public List<SeedServer> Servers { get; set; } = new();
    public List<SeedPlan> Plans { get; set; } = new();
    public List<SeedCoupon> Coupons { get; set; } = new();
    public List<JsonObject> PaymentMethods { get; set; } = new();
    public List<SeedAnnouncement> Announcements { get; set; } = new();

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidOperationException("The seed file is empty.");
}
