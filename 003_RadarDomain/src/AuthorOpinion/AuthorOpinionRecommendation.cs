using System.Collections.Generic;

namespace Radar.Domain.AuthorOpinion;

public enum AuthorOpinionRecommendationPriority
{
    BlockingConcern = 0,
    StrongRecommendation = 1,
    OptionalPolish = 2
}

public enum AuthorOpinionRecommendationKind
{
    StructureAndOwnership = 0,
    ApiDesign = 1,
    CodeQuality = 2,
    Readability = 3,
    TestingStrategy = 4,
    OptionalImprovement = 5
}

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
