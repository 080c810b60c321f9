namespace Radar.Domain.Reviews;

/// <summary>
/// Captures grounded-context signals about the source-code context that was
/// supplied to the model for a review round.
/// </summary>
/// <param name="PromptBuilderVersion">The version of the prompt builder.</param>
/// <param name="IncludedFileCount">The number of included files.</param>
/// <param name="ExcludedFileCount">The number of excluded files.</param>
/// <param name="TotalIncludedCharacters">The total included characters.</param>
/// <param name="WasAnyFileTruncated">True if any included file was truncated.</param>
/// <param name="WasTotalContextTruncated">True if the total context was truncated.</param>
/// <param name="ContextCollectedAt">The date and time the context was collected.</param>
/// <param name="ContextWarnings">The warnings collected.</param>
public sealed record ReviewPromptMetadata(
    string PromptBuilderVersion,
    int IncludedFileCount,
    int ExcludedFileCount,
    int TotalIncludedCharacters,
    bool WasAnyFileTruncated,
    bool WasTotalContextTruncated,
    DateTimeOffset ContextCollectedAt,
    IReadOnlyList<string> ContextWarnings);
