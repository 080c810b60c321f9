namespace Radar.Domain.Reviews;

/// <summary>
/// Records the fact (plus a small bounded summary) for a single file that was
/// supplied to the model as part of a review round.
/// </summary>
/// <param name="FilePath">The file path.</param>
/// <param name="Summary">The summary.</param>
/// <param name="Notes">The notes.</param>
/// <param name="WasIncludedInPrompt">Whether the file was included in the prompt.</param>
/// <param name="ExclusionReason">The exclusion reason.</param>
public sealed record ReviewFileNote(
    string FilePath,
    string Summary,
    IReadOnlyList<string> Notes,
    bool WasIncludedInPrompt,
    string? ExclusionReason);
