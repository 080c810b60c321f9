namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Observable generation result. Failed runs still include the persisted history entry when available.
/// </summary>
public sealed record AuthorOpinionGenerationResult(
    bool IsSuccess,
    AuthorOpinionHistoryEntry? HistoryEntry,
    AuthorOpinionPack? Opinion,
    AuthorOpinionOutputFile? OutputFile,
    IReadOnlyList<AuthorOpinionGenerationMessage> Messages,
    string? ErrorMessage);
