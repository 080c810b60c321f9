/*
 * An inbox entry ties an InboxItemType to one pull request, with its branches, author, timestamps
 * and change size. Read, archived and snooze fields hold the entry's inbox state. Review results
 * (run id, risk, per-severity counts, pass progress, model, failure reason), a note and the user's
 * vote are optional and default to null.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Inbox;

public enum InboxItemType
{
    ReviewReady,
    ReviewInProgress,
    NewPrDetected,
    PrUpdated,
    ReviewFailed,
    PrClosed
}

public sealed record InboxItem(
    string Id,
    InboxItemType Type,
    PullRequestProviderSource Source,
    string RepositoryName,
    int PullRequestId,
    string Title,
    string SourceBranch,
    string TargetBranch,
    string AuthorDisplayName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool IsRead,
    bool IsArchived,
    DateTimeOffset? SnoozedUntil,
    string? WebUrl,
    string ApproximateSize,
    int? AddedLineCount,
    int? DeletedLineCount,
    string? ReviewRunId = null,
    string? RiskLevel = null,
    int? BlockingCount = null,
    int? ImportantCount = null,
    int? MinorCount = null,
    int? QuestionCount = null,
    string? PassProgress = null,
    string? ModelName = null,
    string? FailureReason = null,
    string? Note = null,
    MyReviewVote? MyVote = null,
    DateTimeOffset? ArchivedAt = null);
