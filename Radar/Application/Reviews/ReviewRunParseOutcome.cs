using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Tells whether the model's answer could not be read into structured findings.
/// </summary>
public static class ReviewRunParseOutcome
{
    public static bool IsStructuredParseFailure(ReviewResult? result)
        => result?.ParseOutcome == ReviewParseOutcome.Fallback;
}
