namespace Radar.Domain.GenAI;

/// <summary>
/// Represents token usage statistics reported by a model provider.
///
/// Some providers may only report subsets of these values or omit
/// usage reporting entirely.
/// </summary>
public sealed record ReviewModelUsage(
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens);
