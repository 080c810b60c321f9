/*
 * Exercises GenAI provider settings from end to end. Provider connection tests run through the
 * real clients against a local stub, using keys read from the secret store. The Anthropic client's
 * test request is captured so its body can be inspected. The Providers page is driven with bUnit
 * to rename, delete and save. Invalid providers are rejected by both validation and save, and
 * auto-review rules round-trip through settings and the rendered form. All tests share one
 * RadarAppFactory through the class fixture, so saved settings and secrets stay visible to later
 * tests.
 */
extern alias stubs;

using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Radar.App.Components.Monitoring;
using Radar.App.Components.Pages;
using Radar.Application.Configuration;
using Radar.Application.GenAI;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.GenAI;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class ProvidersTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public ProvidersTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task ProviderTestGoesThroughTheRealClientToTheStubWithTheSavedKey()
    {
        // Binding to port 0 lets the system choose a free port, and HttpBaseUrl is then used to
        // point the providers at it.
        await using var stub = await StubServer.StartAsync(new StubServerOptions(StubServer.DefaultDataDirectory) { Urls = ["http://127.0.0.1:0"] });
        var settingsService = _factory.Service<ISettingsService>();
        var settings = await settingsService.LoadAsync();
        var ollama = Provider("Stub Ollama", GenAiProviderType.Ollama, stub.HttpBaseUrl, "llama3.1:8b", external: false);
        var compatible = Provider("Stub Compatible", GenAiProviderType.OpenAiCompatible, stub.HttpBaseUrl + "/v1", "qwen2.5-coder-7b-instruct", external: true);
        var saved = await settingsService.SaveAsync(settings with { GenAi = new GenAiSettings(ollama.Name, [ollama, compatible]) });
        Assert.True(saved.Succeeded, saved.Message);
        var secrets = _factory.Service<ISecretStore>();
        using var scope = _factory.Services.CreateScope();
        var connectivity = scope.ServiceProvider.GetRequiredService<IProviderConnectivityService>();

        // No key is stored for the Ollama provider, yet the test must still succeed and report a
        // positive duration.
        var ollamaResult = await connectivity.TestProviderAsync("Stub Ollama");
        Assert.True(ollamaResult.IsSuccess, ollamaResult.Message);
        Assert.True(ollamaResult.Duration > TimeSpan.Zero);

        // The key is read from the secret store under the provider's name. Swapping the stored
        // secret from a wrong key to the stub's key flips the result without saving settings
        // again.
        await secrets.SetSecretAsync(SecretKeys.GenAiApiKey(compatible.Name), "wrong-key");
        Assert.False((await connectivity.TestProviderAsync(compatible.Name)).IsSuccess);
        await secrets.SetSecretAsync(SecretKeys.GenAiApiKey(compatible.Name), stub.GenAiApiKey!);
        var compatibleResult = await connectivity.TestProviderAsync(compatible.Name);
        Assert.True(compatibleResult.IsSuccess, compatibleResult.Message);

        // An unknown provider name fails with a message that names it.
        var unknown = await connectivity.TestProviderAsync("Nobody");
        Assert.False(unknown.IsSuccess);
        Assert.Contains("Nobody", unknown.Message);
    }

    [Fact]
    public async Task AnthropicTestSendsTheTemperatureItAsksFor()
    {
        await using var stub = await StubServer.StartAsync(new StubServerOptions(StubServer.DefaultDataDirectory) { Urls = ["http://127.0.0.1:0"] });
        var recorder = new RecordingHandler();
        var anthropic = Provider("Stub Anthropic", GenAiProviderType.Anthropic, stub.HttpBaseUrl + "/v1", "claude-sonnet-5", external: true);
        // The recording handler sits between the client and a real handler, so the stub still
        // answers while each request body is kept.
        var client = new AnthropicReviewModelClient(new ReviewModelClientOptions(anthropic, stub.GenAiApiKey, new HttpClient(recorder)));

        var result = await client.TestConnectionAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Message);
        // Single() also requires the connection test to send exactly one request, and that
        // request's JSON body must carry temperature 0.
        Assert.Equal(0m, JsonDocument.Parse(recorder.Bodies.Single()).RootElement.GetProperty("temperature").GetDecimal());
    }

    [Fact]
    public async Task ProvidersPageKeepsTheDefaultOnDeletingAnotherAndEveryRenamedProvidersKey()
    {
        var ollama = Provider("Stub Ollama", GenAiProviderType.Ollama, "http://127.0.0.1:11434", "llama3.1:8b", external: false);
        var keyed = Provider("Keyed", GenAiProviderType.OpenAiCompatible, "http://127.0.0.1:1234/v1", "qwen2.5-coder-7b-instruct", external: true);
        var mock = RadarSettingsDefaults.Create().GenAi.Providers.Single();
        // Mock is the default provider. Keyed gets a stored API key so the test can follow that
        // key through a rename.
        await _factory.Services.UpdateSettingsAsync(settings => settings with { GenAi = new GenAiSettings(mock.Name, [ollama, keyed, mock]) });
        var secrets = _factory.Service<ISecretStore>();
        await secrets.SetSecretAsync(SecretKeys.GenAiApiKey("Keyed"), "keyed-secret");
        await using var components = _factory.Services.Components();
        var page = components.Render<Providers>();
        // Provider list buttons are matched by a title starting with the provider name, and the
        // lookup waits until such a button is present.
        void Select(string name) => page.WaitForElement($"button[title^='{name}']").Click();

        Select("Keyed");
        page.FindAll("label").Single(label => label.TextContent.Trim().StartsWith("Display name")).QuerySelector("input")!.Change("Keyed Renamed");
        Select("Stub Ollama");
        // Exactly one Delete button must be on the page while Stub Ollama is selected.
        page.FindAll("button").Single(button => button.TextContent == "Delete").Click();
        Select("Mock");
        page.Find("header button.btn-primary").Click();

        page.WaitForAssertion(() => Assert.Contains("Provider settings saved.", page.Markup));
        var saved = (await _factory.Service<ISettingsService>().LoadAsync()).GenAi;
        // Deleting a non-default provider keeps Mock as the default. The renamed provider's key
        // moves to its new name, and the old key is removed.
        Assert.Equal(("Mock", "Keyed Renamed, Mock"), (saved.DefaultProviderName, string.Join(", ", saved.Providers.Select(provider => provider.Name))));
        Assert.Equal("keyed-secret", await secrets.GetSecretAsync(SecretKeys.GenAiApiKey("Keyed Renamed")));
        Assert.Null(await secrets.GetSecretAsync(SecretKeys.GenAiApiKey("Keyed")));
    }

    /// <summary>
    /// An empty base URL reaches settings as null through Provider, and its error field names the
    /// provider in brackets. An empty name has no name to put there, so its field is
    /// GenAi.Providers.Name.
    /// </summary>
    [Theory]
    [InlineData("", "http://127.0.0.1:11434", "VAL-004", "GenAi.Providers.Name")]
    [InlineData("Local", "", "VAL-406", "GenAi.Providers[Local].BaseUrl")]
    public async Task ProviderWithEmptyNameOrBaseUrlIsReportedAndNotSaved(string name, string baseUrl, string code, string field)
    {
        var settingsService = _factory.Service<ISettingsService>();
        var settings = await settingsService.LoadAsync();
        var broken = Provider(name, GenAiProviderType.Ollama, baseUrl, "llama3.1:8b", external: false);
        var edited = settings with { GenAi = settings.GenAi with { Providers = [.. settings.GenAi.Providers, broken] } };

        var messages = _factory.Service<IProviderConfigurationValidator>().Validate(edited);
        var result = await settingsService.SaveAsync(edited);

        // Filtering by the GenAi. prefix must leave exactly one message with the expected code.
        // Save must refuse the settings and store no provider with that name.
        var message = Assert.Single(ValidationSummaryScope.SectionMessages(messages, ["GenAi."]), m => m.Code == code);
        Assert.Equal(field, message.Field);
        Assert.False(result.Succeeded);
        Assert.Contains(result.Validation.Messages, m => m.Code == code);
        Assert.DoesNotContain((await settingsService.LoadAsync()).GenAi.Providers, p => p.Name == name);
    }

    [Fact]
    public async Task AutoReviewRulesSaveAndShowAgain()
    {
        var settingsService = _factory.Service<ISettingsService>();
        var settings = await settingsService.LoadAsync();
        var rules = MonitoringSettings.Default with { MonitoringEnabled = true, Enabled = true, PollIntervalMinutes = 15, SkipExtraLargePullRequests = true };

        var saved = await settingsService.SaveAsync(settings with { Monitoring = rules });

        Assert.True(saved.Succeeded, saved.Message);
        var reloaded = (await settingsService.LoadAsync()).Monitoring!;
        Assert.Equal((true, true, 15, true), (reloaded.MonitoringEnabled, reloaded.Enabled, reloaded.PollIntervalMinutes, reloaded.SkipExtraLargePullRequests));

        using var scope = _factory.Services.CreateScope();
        await using var renderer = new HtmlRenderer(scope.ServiceProvider, NullLoggerFactory.Instance);
        // HtmlRenderer work must run on its Dispatcher. The form rendered after the reload must
        // show 15 selected as the poll interval.
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<AutoReviewRulesForm>()).ToHtmlString());
        Assert.Contains("<option value=\"15\" selected>", html);
        Assert.Contains("Save rules", html);
    }

    private static GenAiProviderSettings Provider(string name, GenAiProviderType type, string? baseUrl, string model, bool external)
        => new(name, type, string.IsNullOrEmpty(baseUrl) ? null : baseUrl, model, null, null, 8192, 256, 0.1m, 30, external, true, false, new Dictionary<string, string>());

    private sealed class RecordingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public List<string> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reading the body as a string buffers it, so the base handler can still send it
            // afterwards.
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
