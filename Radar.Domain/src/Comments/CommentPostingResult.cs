/*
 * Immutable outcome of one comment-posting run on a pull request: success flag, run identifiers,
 * per-draft items, run-level messages and start and end times.
 */
using System;
using System.Collections.Generic;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

/// <summary>
/// Record equality compares Items and Messages by list reference, not by their contents.
/// </summary>
public sealed record CommentPostingResult(
    bool IsSuccess,
    string PostingRunId,
    string ReviewRunId,
    PullRequestRef PullRequest,
    IReadOnlyList<CommentPostingResultItem> Items,
    IReadOnlyList<CommentPostingValidationMessage> Messages,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt);
