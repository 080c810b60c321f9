extern alias stubs;

using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using stubs::Radar.Stubs;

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

    /// <summary>A bunit context whose components get the app's own services, rendered as interactive server components.</summary>
    public static BunitContext Components(this IServiceProvider services)
    {
        var context = new BunitContext();
        context.Services.AddFallbackServiceProvider(services.CreateScope().ServiceProvider);
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.SetRendererInfo(new RendererInfo("Server", isInteractive: true));
        return context;
    }

    /// <summary>Points the Azure DevOps settings at the stub, in the same save as <paramref name="change"/>, and stores the stub's token.</summary>
    public static async Task UseAzureDevOpsStubAsync(this RadarAppFactory factory, StubServerHandle stub, Func<RadarSettings, RadarSettings> change)
    {
        await factory.Services.UpdateSettingsAsync(settings => change(settings) with
        {
            AzureDevOps = settings.AzureDevOps with { OrganizationUrl = stub.AzureDevOpsOrganizationUrl, Project = stub.AzureDevOpsProject, ReviewerMode = ReviewerMode.RepositoryScope }
        });
        await factory.Service<ISecretStore>().SetSecretAsync(SecretKeys.AzureDevOpsPersonalAccessToken, stub.AzureDevOpsPersonalAccessToken!);
    }
}

/// <summary>Reports progress on the caller's thread, so the stages are all in when the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
