using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Application.PullRequests;

/// <summary>
/// The review context limits from the review-limit settings; the fetch limit and exclude patterns
/// keep their defaults.
/// </summary>
public static class ReviewContextLimitsFactory
{
    public static ReviewContextLimits FromSettings(RadarSettings settings) => ReviewContextLimits.Default with
    {
        MaxFiles = settings.ReviewLimits.MaxFiles,
        MaxCharactersPerFile = settings.ReviewLimits.MaxCharactersPerFileDiff,
        MaxTotalContextCharacters = settings.ReviewLimits.MaxTotalPromptCharacters
    };
}
