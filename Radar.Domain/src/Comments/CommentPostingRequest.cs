using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

/// <summary>
/// Request to post selected comment drafts to the source control provider.
/// </summary>
public sealed record CommentPostingRequest(
    string ReviewRunId,
    PullRequestRef PullRequest,
    IReadOnlyList<string> CommentDraftIds,
    CommentPostingFormat Format,
    bool UserConfirmedFinalPost,
    bool UserConfirmedExternalMutation,
    bool UserConfirmedRepost,
    string? ConfirmationText,
    DateTimeOffset RequestedAt);
