namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// A recommendation's concrete example, flagged by <see cref="IsIllustrative"/> when it only
/// illustrates the suggested change.
/// </summary>
public sealed record AuthorOpinionExample(
    AuthorOpinionExampleType Type,
    string Language,
    string Content,
    bool IsIllustrative);
