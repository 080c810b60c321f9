/*
 * Posting options and states: the comment format, the kind of target the comment attaches to, and
 * the status of each posting attempt.
 */
namespace Radar.Domain.Comments;

public enum CommentPostingFormat
{
    PlainTextWithAiMarker,
    AzureDevOpsMarkdownWithAiMarker,
    CompactMarkdownWithAiMarker,
    DetailedMarkdownWithAiMarker
}

public enum CommentPostingTargetKind
{
    PullRequestLevel,
    FileLevel,
    LineLevel,
    Unsupported
}

public enum CommentPostingStatus
{
    Planned,
    Blocked,
    Skipped,
    Posting,
    Posted,
    Failed,
    DuplicatePrevented
}
