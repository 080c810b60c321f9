namespace Radar.Domain.PullRequests;

/// <summary>A reviewer on a pull request.</summary>
public sealed record ReviewerSummary(
    string DisplayName,
    string UniqueName,
    string Id,
    string VoteDescription,
    bool IsRequired,
    bool IsContainer);
