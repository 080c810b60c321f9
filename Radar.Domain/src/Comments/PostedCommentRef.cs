/*
 * Where a posted comment ended up: provider, repository, pull request, thread and comment ids, web
 * link, target kind, optional file and line, and posting time.
 */
using System;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;

public sealed record PostedCommentRef(
    string SourceProviderName,
    SourceControlProviderType SourceProviderType,
    string RepositoryId,
    string? RepositoryName,
    int PullRequestId,
    string? ThreadId,
    string CommentId,
    string? WebUrl,
    CommentPostingTargetKind TargetKind,
    string? FilePath,
    int? LineNumber,
    DateTimeOffset PostedAt);
