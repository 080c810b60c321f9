using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

public enum CommentDraftFormat
{
    MarkdownBlockquote,
    GitHubReviewComment,
    AzureDevOpsComment,
    PlainText
}

public enum CommentDraftCategory
{
    Bug,
    Security,
    Performance,
    TestGap,
    MaintainabilityRisk,
    ContractChange,
    MigrationRisk,
    Documentation,
    Unknown
}

public enum CommentDraftGroupingMode
{
    None,
    ByFile,
    BySeverity,
    ByCategory
}

public enum CommentDraftOrderingMode
{
    Original,
    SeverityDescending,
    LineThenSeverity,
    FilePathThenSeverity
}

public enum CommentDraftEligibilityKind
{
    Eligible,
    NotEligible
}

public sealed record CommentDraft(
    string CommentDraftId,
    string Title,
    CommentDraftCategory Category,
    string Severity,
    string Confidence,
    string? FilePath,
    int? StartLine,
    int? EndLine,
    string? CodeSide,
    string CommentText,
    string SuggestedFix,
    ReviewEvidence? Evidence);

public sealed record CommentExtractionRequest(
    string ReviewRunId,
    PullRequestRef PullRequest,
    CommentDraftFormat Format,
    bool IncludeNonFindingDrafts);

public sealed record CommentExtractionResult(
    string ReviewRunId,
    IReadOnlyList<CommentDraft> Drafts,
    int EligibleDraftCount,
    int NotEligibleFindingCount);

public sealed record CommentDraftFilter(
    string? SearchText,
    HashSet<CommentDraftCategory> Categories,
    HashSet<string> Severities,
    HashSet<string> Confidences,
    CommentDraftGroupingMode GroupingMode,
    CommentDraftOrderingMode OrderingMode,
    bool IncludeNonFindingDrafts);

public sealed record CommentDraftGroup(
    string Key,
    string Title,
    IReadOnlyList<CommentDraft> Drafts);

public sealed record CommentDraftListModel(
    IReadOnlyList<CommentDraft> Drafts,
    IReadOnlyList<CommentDraftGroup> Groups,
    int VisibleDraftCount,
    int FilteredOutDraftCount,
    int EligibleDraftCount,
    int NotEligibleFindingCount);

public sealed record CommentDraftCopyResult(
    string Text,
    IReadOnlyList<CommentDraft> Drafts,
    int DraftCount,
    int CharacterCount);

public sealed record CommentDraftGroupingOptions(
    string? TemplateText = null,
    string? MalformedTemplateNotice = null);
