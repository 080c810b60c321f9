/*
 * Integration tests for the setup flow, run against the shared app factory. Provider detection
 * builds a throwaway app variant whose detector options point either at an in-process stub server
 * or at a closed port. The wizard test checks state kept in the factory's data directory. The
 * folder-probe test saves an output folder through the settings service and then asks the probe
 * about it.
 */
extern alias stubs;

using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Radar.App.Services;
using Radar.Domain.Onboarding;
using Radar.Domain.Settings;
using Radar.GenAI;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class SetupTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public SetupTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task DetectionFindsTheStubsLmStudioAndOllamaWithTheirModels()
    {
        // Port 0 lets the OS pick a free port, so the stub's real address is only known from
        // HttpBaseUrl after start.
        await using var stub = await StubServer.StartAsync(new StubServerOptions(StubServer.DefaultDataDirectory) { Urls = ["http://127.0.0.1:0"] });

        // Both provider URLs point at the same stub, which answers both the LM Studio and the
        // Ollama endpoints.
        var results = await DetectAsync(new LocalProviderDetectorOptions(stub.HttpBaseUrl!, stub.HttpBaseUrl!));

        var models = stub.Data.GenAi.Models.Select(model => model.Id).ToList();
        // The result order is part of the contract: LM Studio first, then Ollama.
        Assert.Equal([LocalProviderKind.LmStudio, LocalProviderKind.Ollama], results.Select(result => result.Kind));
        Assert.All(results, result =>
        {
            Assert.True(result.IsReachable, result.Detail);
            Assert.Equal(models, result.Models);
            Assert.Equal(stub.HttpBaseUrl, result.BaseUrl);
        });
        Assert.Equal([GenAiProviderType.LmStudio, GenAiProviderType.Ollama], results.Select(result => result.ProviderType));
    }

    [Fact]
    public async Task DetectionWithNoProviderRespondingReportsEveryProviderUnreachable()
    {
        // Port 1 on loopback has no listener: the setup step then shows "No local provider responded".
        var results = await DetectAsync(new LocalProviderDetectorOptions("http://127.0.0.1:1", "http://localhost:1"));

        // Both providers are still reported when neither responds; detection never drops an
        // unreachable one.
        Assert.Equal(2, results.Count);
        Assert.All(results, result =>
        {
            Assert.False(result.IsReachable);
            Assert.Empty(result.Models);
            Assert.Contains("is not running", result.Detail);
        });
    }

    [Fact]
    public async Task FinishingTheWizardMarksItCompletedAndItNoLongerOpensByItself()
    {
        var onboarding = _factory.Service<IOnboardingStateService>();
        // The class fixture is shared, so this assumes no other test in the class has already
        // completed the wizard.
        Assert.True(await onboarding.ShouldAutoLaunchWizardAsync(CancellationToken.None));

        await onboarding.MarkWizardCompletedAsync(CancellationToken.None);

        var state = await onboarding.GetStateAsync(CancellationToken.None);
        Assert.True(state.WizardCompleted);
        Assert.False(state.WizardDismissed);
        Assert.NotNull(state.CompletedAt);
        Assert.False(await onboarding.ShouldAutoLaunchWizardAsync(CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(_factory.DataDirectory, "onboarding-state.json")));
    }

    [Fact]
    public async Task OutputFolderProbeReportsAFolderThatCannotBeWrittenAndAcceptsAGoodOne()
    {
        var settingsService = _factory.Service<ISettingsService>();
        var probe = _factory.Service<IOutputFolderProbe>();
        // A plain file takes the place of a directory, so any folder under it cannot be created.
        var blocker = Path.Combine(_factory.DataDirectory, "not-a-folder");
        await File.WriteAllTextAsync(blocker, "a file where the folder's parent should be");
        var unwritable = Path.Combine(blocker, "packs");
        var good = Path.Combine(_factory.DataDirectory, "packs");
        var settings = await settingsService.LoadAsync();

        // Saving succeeds even for an unwritable folder; writability is only reported by the
        // probe.
        Assert.True((await settingsService.SaveAsync(settings with { Output = settings.Output with { Folder = unwritable } })).Succeeded);
        var problem = await probe.CheckWritableAsync();
        Assert.NotNull(problem);
        Assert.Contains(unwritable, problem);

        Assert.True((await settingsService.SaveAsync(settings with { Output = settings.Output with { Folder = good } })).Succeeded);
        Assert.Null(await probe.CheckWritableAsync());
        // Enumerating needs the folder to exist, and it must be empty, so the probe leaves nothing
        // behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(good));
    }

    private async Task<IReadOnlyList<LocalProviderProbeResult>> DetectAsync(LocalProviderDetectorOptions options)
    {
        // ConfigureTestServices runs after the app's own registrations, so this options singleton
        // is the one resolved. The derived app is disposed when the method returns.
        await using var app = _factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddSingleton(options)));
        return await app.Services.GetRequiredService<ILocalProviderDetector>().DetectAsync();
    }
}
