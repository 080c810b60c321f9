/*
 * Immutable token budget for one review: context window, reserved tokens, safety margin, usable
 * input, chunk target, an approximation flag and warnings.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewBudget(
    int ContextWindowTokens,
    int ReservedOutputTokens,
    int ReservedInstructionTokens,
    int SafetyMarginTokens,
    int AvailableInputTokens,
    int TargetChunkInputTokens,
    bool IsApproximate,
    IReadOnlyList<string> Warnings);
