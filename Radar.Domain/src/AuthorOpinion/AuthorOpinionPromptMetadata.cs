/*
 * Describes a built prompt: builder version, focus and depth, included and excluded file counts,
 * total included characters, separate flags for single-file and whole-context truncation, when the
 * context was collected, and any context warnings.
 */
namespace Radar.Domain.AuthorOpinion;

using Radar.Domain.Reviews;

public sealed record AuthorOpinionPromptMetadata(
    string PromptBuilderVersion,
    AuthorOpinionFocus Focus,
    ReviewDepth Depth,
    int IncludedFileCount,
    int ExcludedFileCount,
    int TotalIncludedCharacters,
    bool WasAnyFileTruncated,
    bool WasTotalContextTruncated,
    DateTimeOffset ContextCollectedAt,
    IReadOnlyList<string> ContextWarnings);
