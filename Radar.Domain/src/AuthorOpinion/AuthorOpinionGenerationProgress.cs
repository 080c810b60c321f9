namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Visible lifecycle state for a local author-opinion run.
/// </summary>
public sealed record AuthorOpinionGenerationProgress(
    AuthorOpinionGenerationStage Stage,
    AuthorOpinionRunStatus RunStatus,
    string Message,
    string? Detail,
    DateTimeOffset OccurredAt);
