using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

public sealed record CommentPostingAuditEntry(
    string AuditId,
    string ReviewRunId,
    PullRequestRef PullRequest,
    string CommentDraftId,
    CommentPostingTargetKind FallbackTargetKind,
    string CommentTextHash,
    string IdempotencyKey,
    string? ProviderCommentId,
    string? ProviderThreadId,
    string? ProviderCommentUrl,
    CommentPostingStatus Status,
    string? ErrorCode,
    string? Message,
    DateTimeOffset ExecutedAtUtc);

public sealed record CommentPostingAuditQuery(
    string? ReviewRunId,
    PullRequestRef PullRequest,
    string CommentDraftId,
    string CommentTextHash);
