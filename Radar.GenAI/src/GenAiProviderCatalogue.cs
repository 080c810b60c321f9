/*
 * Serves a fixed, in-memory list of eight provider descriptors; nothing is probed or read at run
 * time. Each descriptor pairs a GenAiProviderType with the fields a settings form must ask for and
 * the values it can prefill. The two local base URL constants are shared with
 * LocalProviderDetectorOptions.Default, so detection probes the same places a default Ollama or LM
 * Studio setting points to.
 */
using Radar.Domain.GenAI;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// The provider types this build has a client for (see <see cref="ReviewModelClientFactory"/>),
/// with the defaults the settings editors offer. Requirement flags follow the settings validator.
/// </summary>
public sealed class GenAiProviderCatalogue : IGenAiProviderCatalogue
{
    /// <summary>
    /// Ollama's native API sits under /api on this base; the detector appends /api/tags to it.
    /// </summary>
    public const string OllamaDefaultBaseUrl = "http://localhost:11434";
    /// <summary>
    /// Already ends in /v1, so LocalProviderDetector adds only /models rather than a second /v1.
    /// </summary>
    public const string LmStudioDefaultBaseUrl = "http://localhost:1234/v1";

    /// <summary>
    /// Built once and shared by every caller, in the order listed here. Only Mock has a
    /// DefaultModel, and only Azure OpenAI needs a deployment name. API keys are required only for
    /// OpenAI, Azure OpenAI and Anthropic. OpenAI and Anthropic carry a default base URL and, like
    /// Mock, do not require one. LM Studio, Azure OpenAI, Custom and Mock accept a blank model. The
    /// three local entries (Ollama, LM Studio, Mock) take LocalContextWindow; the rest take
    /// FallbackContextWindow.
    /// </summary>
    private static readonly IReadOnlyList<GenAiProviderDescriptor> Descriptors =
    [
        new(
            Name: "Ollama",
            Type: GenAiProviderType.Ollama,
            DisplayName: "Ollama",
            Description: "A model served by Ollama on this machine (native /api/chat).",
            IsLocalProvider: true,
            RequiresBaseUrl: true,
            RequiresApiKey: false,
            RequiresModel: true,
            RequiresDeploymentName: false,
            DefaultBaseUrl: OllamaDefaultBaseUrl,
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.LocalContextWindow,
            SupportedFeatures: []),
        new(
            Name: "LM Studio",
            Type: GenAiProviderType.LmStudio,
            DisplayName: "LM Studio",
            Description: "A model served by LM Studio's local server (OpenAI-compatible API).",
            IsLocalProvider: true,
            RequiresBaseUrl: true,
            RequiresApiKey: false,
            RequiresModel: false,
            RequiresDeploymentName: false,
            DefaultBaseUrl: LmStudioDefaultBaseUrl,
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.LocalContextWindow,
            SupportedFeatures: []),
        new(
            Name: "OpenAI-compatible",
            Type: GenAiProviderType.OpenAiCompatible,
            DisplayName: "OpenAI-compatible",
            Description: "Any endpoint that serves the OpenAI /v1/chat/completions API.",
            IsLocalProvider: false,
            RequiresBaseUrl: true,
            RequiresApiKey: false,
            RequiresModel: true,
            RequiresDeploymentName: false,
            DefaultBaseUrl: null,
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.FallbackContextWindow,
            SupportedFeatures: []),
        new(
            Name: "OpenAI",
            Type: GenAiProviderType.OpenAi,
            DisplayName: "OpenAI",
            Description: "OpenAI's hosted API. Code leaves this machine.",
            IsLocalProvider: false,
            RequiresBaseUrl: false,
            RequiresApiKey: true,
            RequiresModel: true,
            RequiresDeploymentName: false,
            DefaultBaseUrl: "https://api.openai.com/v1",
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.FallbackContextWindow,
            SupportedFeatures: []),
        new(
            Name: "Azure OpenAI",
            Type: GenAiProviderType.AzureOpenAi,
            DisplayName: "Azure OpenAI",
            Description: "An Azure OpenAI deployment (chat completions, or the Responses API when the base URL ends in /responses). Code leaves this machine.",
            IsLocalProvider: false,
            RequiresBaseUrl: true,
            RequiresApiKey: true,
            RequiresModel: false,
            RequiresDeploymentName: true,
            DefaultBaseUrl: null,
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.FallbackContextWindow,
            SupportedFeatures: []),
        new(
            Name: "Anthropic",
            Type: GenAiProviderType.Anthropic,
            DisplayName: "Anthropic",
            Description: "Anthropic's Messages API. Code leaves this machine.",
            IsLocalProvider: false,
            RequiresBaseUrl: false,
            RequiresApiKey: true,
            RequiresModel: true,
            RequiresDeploymentName: false,
            DefaultBaseUrl: "https://api.anthropic.com/v1",
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.FallbackContextWindow,
            SupportedFeatures: []),
        new(
            Name: "Custom",
            Type: GenAiProviderType.Custom,
            DisplayName: "Custom (OpenAI-compatible)",
            Description: "A custom endpoint reached through the OpenAI-compatible chat client.",
            IsLocalProvider: false,
            RequiresBaseUrl: true,
            RequiresApiKey: false,
            RequiresModel: false,
            RequiresDeploymentName: false,
            DefaultBaseUrl: null,
            DefaultModel: null,
            DefaultContextWindow: GenAiDefaults.FallbackContextWindow,
            SupportedFeatures: []),
        new(
            Name: "Mock",
            Type: GenAiProviderType.Mock,
            DisplayName: "Mock (offline)",
            Description: "Deterministic built-in answers for trying the workflow offline. No model is called.",
            IsLocalProvider: true,
            RequiresBaseUrl: false,
            RequiresApiKey: false,
            RequiresModel: false,
            RequiresDeploymentName: false,
            DefaultBaseUrl: null,
            DefaultModel: "mock-reviewer-v1",
            DefaultContextWindow: GenAiDefaults.LocalContextWindow,
            SupportedFeatures: [])
    ];

    /// <summary>
    /// Completes synchronously with the same static list on every call; callers must not expect a
    /// fresh copy.
    /// </summary>
    public Task<IReadOnlyList<GenAiProviderDescriptor>> GetAvailableProvidersAsync(CancellationToken cancellationToken = default)
    {
        // The method is not async, so an already cancelled token throws here directly instead of
        // producing a cancelled task.
        cancellationToken.ThrowIfCancellationRequested();
        // No I/O happens, so the check above is the only place cancellation is observed.
        return Task.FromResult(Descriptors);
    }
}
