using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Inbox;

public enum InboxItemType
{
    ReviewReady,
    ReviewInProgress,
    NewPrDetected,
    PrUpdated,
    ReviewFailed,
    PrClosed
}

public sealed record InboxItem
{
    public required string Id { get; init; }
    public required InboxItemType Type { get; init; }
    public string? ReviewRunId { get; init; }
    public PullRequestRef? PullRequest { get; init; }
    public SourceControlProviderType Provider { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ReadAt { get; init; }
    public DateTimeOffset? DismissedAt { get; init; }
    public DateTimeOffset? ArchivedAt { get; init; }
}
