/*
 * Pairs a found flag with an optional preview and lookup-level messages.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewPreviewResult(bool IsFound, ReviewPreviewModel? Preview, IReadOnlyList<ReviewPreviewMessage> Messages);
