/*
 * Audit search criteria: each nullable filter defaults to null, and MaxResults defaults to 100.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

public sealed record CommentPostingAuditQuery(
    string? ReviewRunId = null,
    PullRequestRef? PullRequest = null,
    string? CommentDraftId = null,
    string? CommentTextHash = null,
    int MaxResults = 100);
