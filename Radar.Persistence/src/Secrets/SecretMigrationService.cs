/*
 * Moves secrets from the older plaintext JSON file at the provider's secret path into the
 * DPAPI-protected secrets.dat, once per service instance. EnsureMigratedAsync serialises callers
 * with a semaphore and a completed flag. MigrateAsync merges the plaintext entries into the
 * protected file with an atomic update, reads the file back to check that each imported value
 * decrypts to its original, and only then renames the plaintext file to a timestamped name. On
 * systems other than Windows it does nothing.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.Secrets;

/// <summary>
/// One-shot, in-process migration of the older plaintext secret store into the
/// DPAPI-protected one. Idempotent: once it has run successfully, the plaintext file has been
/// preserved under a timestamped name and <see cref="_completed"/> suppresses further work.
/// </summary>
public sealed class SecretMigrationService
{
    private static readonly System.Text.Json.JsonSerializerOptions PlaintextJsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<SecretMigrationService> _logger;
    private readonly AtomicJsonFileStore _fileStore;
    /// <summary>
    /// Lets only one migration run at a time; it works together with _completed as a double-checked
    /// guard.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _completed;

    public SecretMigrationService(ISettingsPathProvider pathProvider, ILogger<SecretMigrationService> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    /// <summary>Run the migration exactly once. Safe to call before every store operation.</summary>
    public async Task EnsureMigratedAsync(CancellationToken cancellationToken)
    {
        // The flag is checked once outside the gate as a fast path and again inside it, so callers
        // that were waiting skip the work after the first caller finishes. Systems other than
        // Windows return here without setting the flag.
        if (!OperatingSystem.IsWindows() || _completed)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_completed)
            {
                return;
            }

            // The flag is set only if MigrateAsync returns. If it throws, the gate is still
            // released and the next call tries again.
            await MigrateAsync(cancellationToken);
            _completed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task MigrateAsync(CancellationToken cancellationToken)
    {
        var plaintextPath = _pathProvider.SecretFilePath;
        if (!File.Exists(plaintextPath))
        {
            return;
        }

        var read = await _fileStore.ReadAsync<Dictionary<string, string>>(plaintextPath, PlaintextJsonOptions, cancellationToken);
        // A corrupt plaintext file is logged with its preserved copy's path, or with the original
        // path when there is none, and nothing is imported.
        if (read.IsCorrupt)
        {
            _logger.LogError(
                "Plaintext secret file could not be read during migration. Preserved file: {PreservedFilePath}",
                read.PreservedCorruptFilePath ?? plaintextPath);
            return;
        }

        var plaintextSecrets = new Dictionary<string, string>(read.Value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // An empty plaintext file has nothing to import, so it is renamed at once with both counts
        // zero.
        if (plaintextSecrets.Count == 0)
        {
            NeutralisePlaintextFile(plaintextPath, 0, 0);
            return;
        }

        var secretFilePath = DpapiSecretProtection.GetSecretFilePath(_pathProvider);
        var importedKeys = new List<string>();
        var skippedCount = 0;

        // Merge into whatever the protected store already holds. Keys already present win — the
        // protected store is newer.
        await _fileStore.UpdateAsync<Dictionary<string, string>, bool>(
            secretFilePath,
            DpapiSecretProtection.JsonOptions,
            existing =>
            {
                // Unlike a missing file, a corrupt protected file stops the migration with an
                // exception instead of being replaced by the plaintext entries.
                if (existing.IsCorrupt)
                {
                    throw new InvalidOperationException(
                        "Diffsift could not read the protected secret file during migration.",
                        existing.Error);
                }

                var merged = new Dictionary<string, string>(
                    existing.Value ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var (key, value) in plaintextSecrets)
                {
                    // Example: plaintext holds "a" and "b" and the protected store already holds
                    // "A". Because keys compare ignoring case, "a" is skipped, making skippedCount
                    // 1, and only "b" is encrypted and imported.
                    if (merged.ContainsKey(key))
                    {
                        skippedCount++;
                        continue;
                    }

                    merged[key] = DpapiSecretProtection.Protect(value);
                    importedKeys.Add(key);
                }

                return (merged, true);
            },
            cancellationToken);

        // Verify every imported entry round-trips before destroying the plaintext copy.
        var protectedStored = await _fileStore.ReadAsync<Dictionary<string, string>>(
            secretFilePath,
            DpapiSecretProtection.JsonOptions,
            cancellationToken);
        var protectedDocument = protectedStored.Value ?? new Dictionary<string, string>();

        // Only keys imported in this run are checked. A missing entry or a value that decrypts to
        // different text is logged and ends the method with the plaintext file still in place; a
        // decryption failure throws from Unprotect instead.
        foreach (var key in importedKeys)
        {
            if (!protectedDocument.TryGetValue(key, out var encoded)
                || DpapiSecretProtection.Unprotect(encoded, key, _logger) != plaintextSecrets[key])
            {
                _logger.LogError(
                    "Secret migration verification failed for key {SecretKey}. The plaintext file was left in place.",
                    key);
                return;
            }
        }

        NeutralisePlaintextFile(plaintextPath, importedKeys.Count, skippedCount);
    }

    private void NeutralisePlaintextFile(string plaintextPath, int importedCount, int skippedCount)
    {
        // The new name appends a UTC timestamp in yyyyMMddHHmmss form. If that name is taken, -1,
        // -2 and so on are appended until a free name is found.
        var migratedPath = $"{plaintextPath}.migrated-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
        try
        {
            var destination = migratedPath;
            // Astronomically unlikely, but never suffix onto an existing file.
            var suffix = 1;
            while (File.Exists(destination))
            {
                destination = $"{migratedPath}-{suffix++}";
            }

            File.Move(plaintextPath, destination);
            _logger.LogInformation(
                "Secret migration completed: {ImportedCount} secret(s) imported, {SkippedCount} already present. Plaintext file renamed to {MigratedPath}.",
                importedCount,
                skippedCount,
                destination);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The protected copy already holds the secrets; a leftover plaintext file is a file
            // problem, not a secret problem, and the next run simply retries the rename.
            _logger.LogError(exception,
                "Secret migration imported {ImportedCount} secret(s) but could not rename the plaintext file {PlaintextPath}.",
                importedCount,
                plaintextPath);
        }
    }
}
