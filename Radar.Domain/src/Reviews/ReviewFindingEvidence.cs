/*
 * Holds the evidence record attached to a review finding and the options that limit how that
 * evidence is gathered. The options carry limits on snippet count, lines and characters, a
 * nearby-line window, and flags for which findings get evidence and which fallbacks apply.
 * Normalize returns a usable copy by taking any out-of-range numeric limit from Default and
 * leaving every flag as given.
 */
namespace Radar.Domain.Reviews;

/// <summary>
/// Evidence attached to a finding, including its source, snippets and metadata.
/// </summary>
public sealed record ReviewFindingEvidence(
    ReviewEvidenceAvailability Availability,
    ReviewEvidenceSource Source,
    ReviewEvidenceConfidence EvidenceConfidence,
    string FilePath,
    int? StartLine,
    int? EndLine,
    string HunkReference,
    IReadOnlyList<ReviewEvidenceSnippet> Snippets,
    string ContextSummary,
    string WhyThisMatters,
    IReadOnlyList<string> Limitations,
    bool WasSnippetTruncated,
    bool ContainsRedactions,
    ReviewFindingContextStatus ContextStatus = ReviewFindingContextStatus.Unavailable,
    ReviewCoverageLevel? CoverageLevel = null);

/// <summary>
/// Options controlling evidence attachment for findings.
/// </summary>
public sealed record FindingEvidenceOptions(
    int MaxSnippetsPerFinding,
    int MaxSnippetLines,
    int MaxSnippetCharacters,
    int NearbyLineWindow,
    bool IncludeEvidenceForQuestions,
    bool IncludeEvidenceForLowConfidenceFindings,
    bool IncludeEvidenceInCopyDrafts,
    bool PreferDiffHunks,
    bool FallBackToFileExcerpt,
    bool FallBackToFileSummary)
{
    /// <summary>
    /// Default options used when constructing attached evidence.
    /// </summary>
    public static FindingEvidenceOptions Default { get; } = new(
        MaxSnippetsPerFinding: 1,
        MaxSnippetLines: 20,
        MaxSnippetCharacters: 3000,
        NearbyLineWindow: 8,
        IncludeEvidenceForQuestions: true,
        IncludeEvidenceForLowConfidenceFindings: true,
        IncludeEvidenceInCopyDrafts: false,
        PreferDiffHunks: true,
        FallBackToFileExcerpt: true,
        FallBackToFileSummary: true);

    /// <summary>
    /// Replaces invalid option values with the corresponding default values.
    /// </summary>
    public FindingEvidenceOptions Normalize()
    {
        // Default is a getter-only property set once, so this reads the same shared instance that
        // supplies every fallback value.
        var defaults = Default;
        // The with expression copies this record and replaces only the four numeric limits. Counts
        // and sizes must be above zero, but the window may be zero: MaxSnippetLines 0 becomes 20,
        // NearbyLineWindow 0 stays 0, and NearbyLineWindow -3 becomes 8.
        return this with
        {
            MaxSnippetsPerFinding = MaxSnippetsPerFinding > 0 ? MaxSnippetsPerFinding : defaults.MaxSnippetsPerFinding,
            MaxSnippetLines = MaxSnippetLines > 0 ? MaxSnippetLines : defaults.MaxSnippetLines,
            MaxSnippetCharacters = MaxSnippetCharacters > 0 ? MaxSnippetCharacters : defaults.MaxSnippetCharacters,
            NearbyLineWindow = NearbyLineWindow >= 0 ? NearbyLineWindow : defaults.NearbyLineWindow
        };
    }
}
