/*
 * Returns a persistent device identity, trying the protected store's secure file first, then
 * migrating a legacy plain JSON file, and only then creating and saving a new identity. A stored
 * record counts only if its DeviceUuid is non-blank. Records that are found get blank fields
 * filled in by Normalize.
 */
using System.Globalization;
using System.Reflection;
using GalteTia.Desktop.App.Infrastructure;
namespace GalteTia.Desktop.App.Services;

public sealed class DeviceIdentityService
{
    private const string SecureDeviceFileName = "device.sec";
    private const string LegacyDeviceFileName = "device.json";

    public DeviceIdentity Load()
    {
        var store = new ProtectedLocalStore("GalteTia");
        if (store.TryReadJson<DeviceIdentity>(SecureDeviceFileName, out var identity) &&
            identity is not null &&
            !string.IsNullOrWhiteSpace(identity.DeviceUuid))
        {
            return Normalize(identity);
        }

        // The legacy file is looked up in the same folder the protected store uses.
        var legacyPath = Path.Combine(store.Folder, LegacyDeviceFileName);
        if (store.MigratePlainJson<DeviceIdentity>(legacyPath, SecureDeviceFileName, out var migrated) &&
            migrated is not null &&
            !string.IsNullOrWhiteSpace(migrated.DeviceUuid))
        {
            return Normalize(migrated);
        }

        var created = new DeviceIdentity(
            Environment.MachineName,
            Guid.NewGuid().ToString("D"),
            "windows",
            ResolveAppVersion(),
            ResolveLanguageCode());
        // Saving the new identity lets later Load calls return the same UUID instead of generating
        // a fresh one.
        store.WriteJson(SecureDeviceFileName, created);
        return created;
    }

    private static DeviceIdentity Normalize(DeviceIdentity identity)
    {
        // Builds a `with` copy, so DeviceUuid is always kept. Only blank fields are replaced with
        // current machine values. The filled-in copy is returned but not written back to the
        // store.
        return identity with
        {
            DeviceName = string.IsNullOrWhiteSpace(identity.DeviceName) ? Environment.MachineName : identity.DeviceName,
            Platform = string.IsNullOrWhiteSpace(identity.Platform) ? "windows" : identity.Platform,
            AppVersion = string.IsNullOrWhiteSpace(identity.AppVersion) ? ResolveAppVersion() : identity.AppVersion,
            LanguageCode = string.IsNullOrWhiteSpace(identity.LanguageCode) ? ResolveLanguageCode() : identity.LanguageCode
        };
    }

    /// <summary>
    /// Falls back to "1.0.0" when there is no entry assembly or it has no version.
    /// </summary>
    private static string ResolveAppVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

    private static string ResolveLanguageCode()
    {
        var value = CultureInfo.InstalledUICulture.Name;
        // An empty installed UI culture name, such as the invariant culture's, falls back to the
        // current UI culture.
        if (string.IsNullOrWhiteSpace(value))
        {
            value = CultureInfo.CurrentUICulture.Name;
        }

        // Caps the code at 12 characters, so "en-US" passes unchanged and longer names are cut.
        return value.Length <= 12 ? value : value[..12];
    }
}
