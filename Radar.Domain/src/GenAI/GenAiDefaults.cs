/*
 * Shared GenAI token numbers; the catalogue gives local providers LocalContextWindow and remote
 * ones FallbackContextWindow.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.GenAI;

public static class GenAiDefaults
{
    public const int MaxOutputTokens = 8_192;
    public const int LocalContextWindow = 65_536;
    public const int FallbackContextWindow = 65_536;
}
