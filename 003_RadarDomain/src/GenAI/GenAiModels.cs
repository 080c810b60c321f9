using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.GenAI;

public static class GenAiDefaults
{
    public const int MaxOutputTokens = 8_192;
    public const int LocalContextWindow = 65_536;
    public const int FallbackContextWindow = 65_536;
}

public sealed record GenAiProviderDescriptor(
    GenAiProviderType ProviderType,
    string DisplayName,
    string Description,
    bool SupportsLocalDiscovery,
    bool RequiresApiKey,
    bool SupportsCustomBaseUrl,
    bool SupportsTokenUsageMetadata,
    bool SupportsStreaming,
    bool SupportsStructuredOutput);
