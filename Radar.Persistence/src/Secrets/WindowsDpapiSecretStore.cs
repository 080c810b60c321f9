/*
 * Stores named secrets for the current Windows user as a JSON map from key to base64 DPAPI
 * ciphertext in secrets.dat beside the settings file. Each public method first runs the one-shot
 * plaintext migration, then reads or updates the map through the atomic JSON file store; only
 * GetSecretAsync decrypts. Keys compare ignoring case, and a corrupt file makes every operation
 * throw rather than act on an empty map.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.Secrets;

/// <summary>
/// Application-local secret store backed by Windows DPAPI (<see cref="System.Security.Cryptography.ProtectedData"/>,
/// protected with the current user's credentials). Secret material is stored protected at rest
/// in <c>secrets.dat</c> next to the settings file.
/// Older plaintext stores are migrated one shot on first use.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiSecretStore : ISecretStore
{
    private readonly ISettingsPathProvider _pathProvider;
    private readonly SecretMigrationService _migrationService;
    private readonly ILogger<WindowsDpapiSecretStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public WindowsDpapiSecretStore(
        ISettingsPathProvider pathProvider,
        SecretMigrationService migrationService,
        ILogger<WindowsDpapiSecretStore> logger)
    {
        _pathProvider = pathProvider;
        _migrationService = migrationService;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public async Task SetSecretAsync(string key, string value, CancellationToken cancellationToken)
    {
        await _migrationService.EnsureMigratedAsync(cancellationToken);
        // The value is encrypted before the update, so the file holds only ciphertext. A key that
        // differs only in letter case from a stored one replaces that entry's value.
        var protectedValue = DpapiSecretProtection.Protect(value);

        await _fileStore.UpdateAsync<Dictionary<string, string>, bool>(
            DpapiSecretProtection.GetSecretFilePath(_pathProvider),
            DpapiSecretProtection.JsonOptions,
            read =>
            {
                var document = Unwrap(read);
                document[key] = protectedValue;
                return (document, true);
            },
            cancellationToken);

        _logger.LogInformation("Secret value updated for key {SecretKey}.", key);
    }

    public async Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken)
    {
        await _migrationService.EnsureMigratedAsync(cancellationToken);
        var read = await _fileStore.ReadAsync<Dictionary<string, string>>(
            DpapiSecretProtection.GetSecretFilePath(_pathProvider),
            DpapiSecretProtection.JsonOptions,
            cancellationToken);

        // An absent key returns null. A stored value that cannot be decrypted for this user throws
        // with the re-enter message.
        if (!Unwrap(read).TryGetValue(key, out var encoded))
        {
            return null;
        }

        return DpapiSecretProtection.Unprotect(encoded, key, _logger);
    }

    public async Task DeleteSecretAsync(string key, CancellationToken cancellationToken)
    {
        await _migrationService.EnsureMigratedAsync(cancellationToken);
        var changed = await _fileStore.UpdateAsync<Dictionary<string, string>, bool>(
            DpapiSecretProtection.GetSecretFilePath(_pathProvider),
            DpapiSecretProtection.JsonOptions,
            read =>
            {
                var document = Unwrap(read);
                // Remove returns false for an unknown key. That false becomes the update's result
                // and suppresses the log line below.
                return (document, document.Remove(key));
            },
            cancellationToken);

        if (changed)
        {
            _logger.LogInformation("Secret value deleted for key {SecretKey}.", key);
        }
    }

    /// <summary>
    /// Copies the read map into a case-insensitive dictionary, so lookups and edits ignore letter
    /// case whatever comparer deserialization produced. A read with no value gives an empty map.
    /// </summary>
    private static Dictionary<string, string> Unwrap(JsonFileReadResult<Dictionary<string, string>> read)
    {
        if (read.IsCorrupt)
        {
            // Never silently report "not set": that would let a save overwrite secrets that are
            // still in the damaged file. Surface an error instead.
            throw new InvalidOperationException(
                "Diffsift could not read the protected secret file. Repair or remove it, then re-enter the affected secrets in Settings.",
                read.Error);
        }

        return new Dictionary<string, string>(read.Value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }
}
