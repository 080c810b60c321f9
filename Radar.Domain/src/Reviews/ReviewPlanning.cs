/*
 * Option records for review planning, chunk planning and risky-file selection, plus a planning
 * message with code, severity and optional detail; the planning defaults take the fallback context
 * window and output token size from GenAiDefaults.
 */
using Radar.Domain.GenAI;

namespace Radar.Domain.Reviews;

public sealed record ReviewPlanningOptions(
    bool ForceMultiPass = false,
    int ReservedInstructionTokens = 1600,
    int FallbackContextWindowTokens = GenAiDefaults.FallbackContextWindow,
    int DefaultMaxOutputTokens = GenAiDefaults.MaxOutputTokens,
    decimal SafetyMarginRatio = 0.15m);

public sealed record ReviewChunkPlanningOptions(int? MaxSummaryPasses = null);

public sealed record ReviewRiskSelectionOptions(int? MaxFiles = null);

public sealed record ReviewPlanningMessage(
    string Code,
    string Severity,
    string Message,
    string? Detail);
