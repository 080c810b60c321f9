namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// User-readable warning or error emitted during author-opinion generation.
/// </summary>
public sealed record AuthorOpinionGenerationMessage(
    string Code,
    string Severity,
    string Message,
    string? Detail);
