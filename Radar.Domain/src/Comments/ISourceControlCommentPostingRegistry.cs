/*
 * Finds the posting client for a pull request, returning null when there is none, and answers
 * capability queries for a pull request under given settings.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

public interface ISourceControlCommentPostingRegistry
{
    Task<CommentPostingCapability> GetCapabilityAsync(
        PullRequestRef pullRequest,
        CommentPostingSettings settings,
        CancellationToken cancellationToken = default);

    ISourceControlCommentPostingClient? TryGetClient(PullRequestRef pullRequest);
}
