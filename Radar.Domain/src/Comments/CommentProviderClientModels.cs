/*
 * Declares the per-provider contract for posting review comments: a client reports its source
 * control provider type, checks posting capability for a pull request under settings, and posts
 * plan items.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;

public interface ISourceControlCommentPostingClient
{
    SourceControlProviderType SourceProviderType { get; }

    Task<CommentPostingCapability> GetCapabilityAsync(
        PullRequestRef pullRequest,
        CommentPostingSettings settings,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a single plan item, so posting a whole plan takes one call per item.
    /// </summary>
    Task<SourceControlCommentPostingResponse> PostCommentAsync(
        PullRequestRef pullRequest,
        CommentPostingPlanItem item,
        CancellationToken cancellationToken);
}
