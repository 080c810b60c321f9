namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Points a recommendation at a piece of evidence: its source, file path, line or hunk, and a
/// short summary.
/// </summary>
public sealed record AuthorOpinionEvidenceRef(
    string Source,
    string FilePath,
    string LineOrHunk,
    string Summary);
