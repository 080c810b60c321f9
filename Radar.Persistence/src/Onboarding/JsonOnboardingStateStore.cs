/*
 * Loads and saves the onboarding state as indented web-style JSON in onboarding-state.json, which
 * sits in the settings file's directory, through the shared atomic JSON file store. A read with no
 * value or a corrupt read loads as the never-run state, so callers always get a usable value.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Radar.Domain.Onboarding;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.Onboarding;

public sealed class JsonOnboardingStateStore : IOnboardingStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<JsonOnboardingStateStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public JsonOnboardingStateStore(ISettingsPathProvider pathProvider, ILogger<JsonOnboardingStateStore> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public async Task<OnboardingState> LoadAsync(CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<OnboardingState>(GetStatePath(), JsonOptions, cancellationToken);
        // A corrupt file is logged with its preserved copy's path, if any, and is then replaced by
        // the never-run default instead of surfacing an error to the caller.
        if (read.IsCorrupt)
        {
            _logger.LogWarning("Onboarding state was unreadable and treated as never-run. Preserved file: {PreservedFilePath}", read.PreservedCorruptFilePath ?? "(unavailable)");
            return OnboardingState.NeverRun;
        }

        return read.Value ?? OnboardingState.NeverRun;
    }

    public Task SaveAsync(OnboardingState state, CancellationToken cancellationToken)
    {
        return _fileStore.WriteAsync(GetStatePath(), state, JsonOptions, cancellationToken);
    }

    private string GetStatePath()
    {
        // The path is derived from the provider's settings path on every call, so a changed
        // settings location applies to the next load or save.
        return Path.Combine(
            Path.GetDirectoryName(_pathProvider.SettingsFilePath)!,
            "onboarding-state.json");
    }
}
