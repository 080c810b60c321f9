/*
 * Holds one file's summary from a given chunk, with a success flag and a nullable error code and
 * message.
 */
namespace Radar.Domain.Reviews;
public sealed record ReviewFileSummary(string FilePath, string ChunkId, string Summary, bool IsSuccessful, string? ErrorCode, string? ErrorMessage);
