/*
 * Immutable record of evidence and verification options, in which the last two parameters have
 * defaults and Default supplies a complete preset.
 */
namespace Radar.Domain.Settings;

public sealed record ReviewPackContextSettings(
    bool IncludeFindingEvidence,
    bool IncludeEvidenceForQuestions,
    bool IncludeEvidenceForLowConfidenceFindings,
    int MaxEvidenceSnippetLines,
    int MaxEvidenceSnippetCharacters,
    bool IncludeEvidenceCoverageSummary,
    bool IncludeEvidenceInCopiedCommentsByDefault,
    bool VerifyHighConfidenceFindings = true,
    int MaxFindingVerificationRequests = 8)
{
    /// <summary>
    /// A get-only property initialized once, so every read returns the same instance; its last two
    /// values repeat the constructor defaults, and it keeps evidence out of copied comments.
    /// </summary>
    public static ReviewPackContextSettings Default { get; } = new(
        IncludeFindingEvidence: true,
        IncludeEvidenceForQuestions: true,
        IncludeEvidenceForLowConfidenceFindings: true,
        MaxEvidenceSnippetLines: 20,
        MaxEvidenceSnippetCharacters: 3000,
        IncludeEvidenceCoverageSummary: true,
        IncludeEvidenceInCopiedCommentsByDefault: false,
        VerifyHighConfidenceFindings: true,
        MaxFindingVerificationRequests: 8);
}
