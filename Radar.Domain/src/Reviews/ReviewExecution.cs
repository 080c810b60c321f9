namespace Radar.Domain.Reviews;

/// <summary>
/// One saved review output file produced for a completed review.
/// </summary>
public sealed record ReviewOutputFile(
    string FilePath,
    string FileName,
    long SizeBytes,
    DateTimeOffset WrittenAt);

/// <summary>
/// One persisted review-history entry tying a run to the context shape that was produced for it.
/// Historical content stays frozen even when the same pull request is prepared again later.
/// </summary>
public sealed record ReviewHistoryEntry(
    ReviewRun Run,
    int IncludedFileCount,
    int ExcludedFileCount,
    bool WasContextTruncated,
    DateTimeOffset RecordedAt,
    MultiPassReviewMetadata? MultiPassMetadata = null,
    ReviewResult? StructuredReviewResult = null,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ReviewParseOutcome>))]
    ReviewParseOutcome? ParseOutcome = null,
    bool IsArchived = false);

/// <summary>
/// Optional filters used when querying the saved review history.
/// </summary>
public sealed record ReviewHistoryFilter(
    string? SearchText = null,
    string? RepositoryId = null,
    string? RepositoryName = null,
    int? PullRequestId = null,
    string? ReviewProfileId = null,
    string? ProviderName = null,

    ReviewRunStatus? Status = null,
    DateTimeOffset? StartedFrom = null,
    DateTimeOffset? StartedTo = null,
    bool? OnlyWithAvailableFiles = null,
    int MaxResults = 100,
    ReviewHistorySort Sort = ReviewHistorySort.NewestFirst,
    ReviewTrigger? Trigger = null,
    bool? Archived = null);
