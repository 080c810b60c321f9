using Radar.Domain.PullRequests;

namespace Radar.Domain.Monitoring;

/// <summary>
/// Represents a monitored pull request in durable monitoring state.
/// </summary>
/// <param name="Source">The provider that owns the pull request.</param>
/// <param name="RepositoryName">The repository name.</param>
/// <param name="PullRequestId">The provider pull request id.</param>
/// <param name="UpdatedAt">The provider reported update timestamp.</param>
/// <param name="HeadCommitSha">The currently monitored source commit.</param>
/// <param name="FirstSeenAt">When the pull request was first observed.</param>
/// <param name="IsDraft">Whether the pull request is a draft on its source (ADO `isDraft` or GitHub `draft`). False when the source did not report it (legacy state file).</param>
/// <param name="SourceProviderName">The source provider catalog entry name. Null for legacy state files — callers should fall back to mapping from <paramref name="Source"/>.</param>
public sealed record PullRequestSnapshotEntry(
    PullRequestProviderSource Source,
    string RepositoryName,
    int PullRequestId,
    DateTimeOffset? UpdatedAt,
    string HeadCommitSha,
    DateTimeOffset FirstSeenAt,
    bool IsDraft = false,
    string? SourceProviderName = null);

/// <summary>
/// Represents the latest monitoring state used by clients.
/// </summary>
/// <param name="IsPaused">Whether monitoring is paused.</param>
/// <param name="LastCheckedAt">When the last successful check completed.</param>
/// <param name="PullRequests">The currently monitored pull requests.</param>
public sealed record MonitoringState(
    bool IsPaused,
    DateTimeOffset? LastCheckedAt,
    IReadOnlyList<PullRequestSnapshotEntry> PullRequests)
{
    /// <summary>
    /// Gets an empty active state.
    /// </summary>
    public static MonitoringState Empty { get; } = new(
        false,
        null,
        Array.Empty<PullRequestSnapshotEntry>());
}
