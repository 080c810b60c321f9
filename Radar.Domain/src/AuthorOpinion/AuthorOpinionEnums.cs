/*
 * Enumerations that grade an author opinion's readiness and classify its recommendations by kind
 * and priority, plus the types of example it can include.
 */
namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Each member has an explicit value, so adding or reordering members does not change the numbers
/// of existing ones.
/// </summary>
public enum AuthorOpinionReadiness
{
    LooksReadyForHumanReview = 0,
    WorthRevisingBeforeReview = 1,
    NeedsAttentionBeforeReview = 2,
    InsufficientContext = 3
}

public enum AuthorOpinionRecommendationKind
{
    Correctness = 0,
    Security = 1,
    Tests = 2,
    Documentation = 3,
    Maintainability = 4,
    Performance = 5,
    Rollout = 6,
    Ux = 7,
    Configuration = 8,
    Other = 9
}

public enum AuthorOpinionRecommendationPriority
{
    BlockingConcern = 0,
    StrongRecommendation = 1,
    OptionalPolish = 2
}

public enum AuthorOpinionExampleType
{
    CodeSnippet = 0,
    BeforeAfter = 1,
    TestExample = 2,
    DocumentationExample = 3,
    RolloutNote = 4,
    LoggingExample = 5,
    Other = 6
}
