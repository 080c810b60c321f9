/*
 * Groups file change contexts into one numbered chunk, with its estimated input tokens, purpose
 * and warnings.
 */
using Radar.Domain.PullRequests;
namespace Radar.Domain.Reviews;
public sealed record ReviewChunk(string Id, int Sequence, string Title, IReadOnlyList<FileChangeContext> Files, ReviewTokenEstimate EstimatedInputTokens, ReviewChunkPurpose Purpose, IReadOnlyList<string> Warnings);
