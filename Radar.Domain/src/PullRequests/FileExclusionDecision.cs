namespace Radar.Domain.PullRequests;

/// <summary>Result of file-level exclusion filtering before content materialisation.</summary>
public sealed record FileExclusionDecision(bool ShouldExclude, FileExclusionReason? Reason, string? Detail);
