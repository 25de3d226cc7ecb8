namespace GalteTia.Desktop.App.Services;

public readonly record struct PingSnapshot(int PingMs, int JitterMs, double PacketLossPercent);

public readonly record struct TrafficSnapshot(long BytesIn, long BytesOut);

/// <summary>
/// The identity this computer presents to the backend; DeviceUuid is what keeps it stable.
/// </summary>
public sealed record DeviceIdentity(string DeviceName, string DeviceUuid, string Platform, string AppVersion, string LanguageCode);
