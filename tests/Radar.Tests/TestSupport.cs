using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Settings;

namespace Radar.Tests;

/// <summary>Setup the test classes share.</summary>
internal static class TestSupport
{
    /// <summary>Loads the settings, applies <paramref name="change"/> and saves them; the save must succeed.</summary>
    public static async Task UpdateSettingsAsync(this IServiceProvider services, Func<RadarSettings, RadarSettings> change)
    {
        var settingsService = services.GetRequiredService<ISettingsService>();
        var saved = await settingsService.SaveAsync(change(await settingsService.LoadAsync()));
        Assert.True(saved.Succeeded, saved.Message);
    }
}

/// <summary>Reports progress on the caller's thread, so the stages are all in when the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
