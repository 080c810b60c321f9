using System.Collections.Generic;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// One advisory recommendation in the Author Opinion report.
/// </summary>
public sealed record AuthorOpinionRecommendation(
    string RecommendationId,
    AuthorOpinionRecommendationPriority Priority,
    AuthorOpinionRecommendationKind Kind,
    string Title,
    IReadOnlyList<string> AffectedFiles,
    string WhyThisMatters,
    IReadOnlyList<AuthorOpinionEvidenceRef> EvidenceRefs,
    string RecommendedChange,
    AuthorOpinionExample Example,
    IReadOnlyList<string> SuggestedValidation,
    string Confidence,
    IReadOnlyList<string> Warnings);
