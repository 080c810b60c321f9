namespace Radar.Domain.PullRequests;

/// <summary>
/// Represents the most recent pull-request data captured for one account-backed dashboard.
/// </summary>
/// <param name="Result">The overall refresh result associated with the captured data.</param>
/// <param name="CapturedAt">The UTC time indicating when the snapshot was captured.</param>
public sealed record PullRequestListSnapshot(
    PullRequestRefreshResult Result,
    DateTimeOffset CapturedAt);
