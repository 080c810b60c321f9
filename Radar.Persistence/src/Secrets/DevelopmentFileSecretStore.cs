/*
 * Keeps secrets as a JSON dictionary of key/value pairs in the file named by the path provider's
 * SecretFilePath. Reads go through AtomicJsonFileStore.ReadAsync. Writes go through UpdateAsync,
 * whose callback receives the current read result and returns the dictionary to store plus a flag
 * that UpdateAsync hands back. Unwrap turns every read into a fresh case-insensitive dictionary,
 * or throws when the file is corrupt.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.Secrets;

public sealed class DevelopmentFileSecretStore : ISecretStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<DevelopmentFileSecretStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;
    public DevelopmentFileSecretStore(ISettingsPathProvider pathProvider, ILogger<DevelopmentFileSecretStore> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public async Task SetSecretAsync(string key, string value, CancellationToken cancellationToken)
    {
        await _fileStore.UpdateAsync<Dictionary<string, string>, bool>(
            _pathProvider.SecretFilePath,
            JsonOptions,
            read =>
            {
                var secrets = Unwrap(read);
                // The indexer adds a new key or overwrites an existing one. Because Unwrap's
                // dictionary ignores case, setting "Token" replaces a stored "token".
                secrets[key] = value;
                return (secrets, true);
            },
            cancellationToken);
        _logger.LogInformation("Secret value updated for key {SecretKey}.", key);
    }

    public async Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<Dictionary<string, string>>(_pathProvider.SecretFilePath, JsonOptions, cancellationToken);
        var values = Unwrap(read);
        return values.TryGetValue(key, out var value) ? value : null;
    }

    public async Task DeleteSecretAsync(string key, CancellationToken cancellationToken)
    {
        var removed = await _fileStore.UpdateAsync<Dictionary<string, string>, bool>(
            _pathProvider.SecretFilePath,
            JsonOptions,
            read =>
            {
                var secrets = Unwrap(read);
                // Remove returns false when the key is absent. The dictionary is still returned
                // for writing, and the flag only decides whether the deletion is logged.
                return (secrets, secrets.Remove(key));
            },
            cancellationToken);
        if (removed)
        {
            _logger.LogInformation("Secret value deleted for key {SecretKey}.", key);
        }
    }

    private static Dictionary<string, string> Unwrap(JsonFileReadResult<Dictionary<string, string>> read)
    {
        // A corrupt file throws here instead of being treated as empty, so Set and Delete never
        // build new file contents from a blank dictionary when the existing file could not be
        // read.
        if (read.IsCorrupt)
        {
            throw new InvalidOperationException("Diffsift could not read the local secret file. Repair or remove it, then re-enter the affected secrets in Settings.", read.Error);
        }

        // A missing file (null Value) yields an empty dictionary, so Get returns null and updates
        // start from nothing. Copying with OrdinalIgnoreCase makes lookups case-insensitive,
        // whatever comparer the deserialized dictionary used.
        return new Dictionary<string, string>(read.Value ?? new(), StringComparer.OrdinalIgnoreCase);
    }
}
