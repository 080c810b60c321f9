/*
 * One code excerpt cited in a review, with optional location and flags for truncation and
 * redaction.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewEvidenceSnippet(
    string Id,
    string? Language,
    string? FilePath,
    string? HunkHeader,
    int? StartLine,
    int? EndLine,
    string Content,
    ReviewEvidenceSnippetKind Kind,
    bool WasTruncated,
    bool ContainsRedactions);
