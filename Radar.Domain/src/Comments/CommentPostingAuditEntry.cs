/*
 * Immutable audit record of one comment-posting run, linking it to a review run and pull request
 * and holding the outcome of each draft plus validation messages.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;

public sealed record CommentPostingAuditEntry(
    string PostingRunId,
    string ReviewRunId,
    PullRequestRef PullRequest,
    string SourceProviderName,
    SourceControlProviderType SourceProviderType,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string RequestedByDisplayName,
    bool PostingWasEnabled,
    bool FinalConfirmationReceived,
    IReadOnlyList<CommentPostingAuditItem> Items,
    IReadOnlyList<CommentPostingValidationMessage> Messages);
