/*
 * Shared helpers for the DPAPI secret stores: the secrets.dat location, the JSON settings, and
 * conversion between plaintext strings and base64 ciphertext bound to the current Windows user.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Radar.Domain.Settings;

namespace Radar.Persistence.Secrets;

/// <summary>
/// Shared DPAPI envelope primitives for Radar's secret stores. Secret material is only ever
/// held as DPAPI ciphertext (base64) on disk.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DpapiSecretProtection
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect. The two must match, so changing these
    /// bytes would make every saved secret fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RADAR.SecretStore.v1");

    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static string GetSecretFilePath(ISettingsPathProvider pathProvider)
    {
        return Path.Combine(
            Path.GetDirectoryName(pathProvider.SettingsFilePath)!,
            "secrets.dat");
    }

    public static string Protect(string value)
    {
        var plaintextBytes = Encoding.UTF8.GetBytes(value);
        // CurrentUser scope ties the ciphertext to the Windows user account that protected it, so
        // only that user can decrypt it.
        var protectedBytes = ProtectedData.Protect(plaintextBytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedValue, string key, ILogger logger)
    {
        try
        {
            // Bad base64 and failed decryption both become one InvalidOperationException asking
            // the user to re-enter the secret. Any other exception passes through unchanged.
            var protectedBytes = Convert.FromBase64String(protectedValue);
            var plaintextBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plaintextBytes);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            logger.LogError(exception, "Saved secret for key {SecretKey} could not be decrypted for this machine/user (SEC-1704).", key);
            throw new InvalidOperationException(
                "SEC-1704: The saved secret could not be decrypted on this machine/user. Re-enter it in Settings.",
                exception);
        }
    }
}
