/*
 * Records holding a parsed review; being records they compare by value and change through
 * with-expressions, though list members compare by reference.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewSummary(
    string Overview,
    string ChangeIntent,
    string ReviewerRecommendation);

/// <summary>
/// Severity, Confidence and Category are plain strings, not enums; Evidence and Verification are
/// optional and null unless passed.
/// </summary>
public sealed record ReviewFinding(
    string Id,
    string Severity,
    string Confidence,
    string Category,
    string? FilePath,
    int? LineNumber,
    string? HunkReference,
    string Explanation,
    string SuggestedComment,
    bool IsCopyReady,
    bool IsSpeculative,
    ReviewFindingEvidence? Evidence = null,
    ReviewFindingVerification? Verification = null);

/// <summary>
/// Findings and ExistingIssues share the ReviewFinding type; ParseOutcome is StructuredJson unless
/// passed.
/// </summary>
public sealed record ReviewResult(
    ReviewSummary Summary,
    ReviewRiskLevel RiskLevel,
    IReadOnlyList<string> SuggestedReviewFocus,
    IReadOnlyList<ReviewFinding> Findings,
    IReadOnlyList<ReviewFinding> ExistingIssues,
    IReadOnlyList<ReviewQuestion> Questions,
    IReadOnlyList<ReviewFileNote> FileNotes,
    IReadOnlyList<string> ModelLimitations,
    ReviewModelMetadata ModelMetadata,
    ReviewPromptMetadata PromptMetadata,
    ReviewParseOutcome ParseOutcome = ReviewParseOutcome.StructuredJson);
