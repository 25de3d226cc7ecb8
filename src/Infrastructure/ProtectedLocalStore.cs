using System.Security.Cryptography;
using System.Text.Json;

namespace GalteTia.Desktop.App.Infrastructure;

/// <summary>
/// JSON files under LocalApplicationData/&lt;appName&gt;, encrypted with DPAPI for the current
/// Windows user, so another account or machine cannot read them.
/// </summary>
public sealed class ProtectedLocalStore
{
    private static readonly byte[] Entropy = "GalteTia.ProtectedLocalStore"u8.ToArray();

    public ProtectedLocalStore(string appName)
    {
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
    }

    public string Folder { get; }

    /// <summary>
    /// A missing, unreadable or undecryptable file gives false, never an exception.
    /// </summary>
    public bool TryReadJson<T>(string fileName, out T? value)
    {
        value = default;
        try
        {
            var path = Path.Combine(Folder, fileName);
            if (!File.Exists(path))
            {
                return false;
            }

            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            value = JsonSerializer.Deserialize<T>(plain);
            return value is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or PlatformNotSupportedException)
        {
            value = default;
            return false;
        }
    }

    public void WriteJson<T>(string fileName, T value)
    {
        Directory.CreateDirectory(Folder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        File.WriteAllBytes(Path.Combine(Folder, fileName), ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Moves a legacy plain JSON file into the protected file and deletes the plain one. False when
    /// there is no legacy file or it cannot be read or protected; the plain file then stays.
    /// </summary>
    public bool MigratePlainJson<T>(string legacyPath, string fileName, out T? value)
    {
        value = default;
        try
        {
            if (!File.Exists(legacyPath))
            {
                return false;
            }

            value = JsonSerializer.Deserialize<T>(File.ReadAllText(legacyPath));
            if (value is null)
            {
                return false;
            }

            WriteJson(fileName, value);
            File.Delete(legacyPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or PlatformNotSupportedException)
        {
            value = default;
            return false;
        }
    }
}
