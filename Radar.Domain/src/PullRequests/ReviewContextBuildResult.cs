namespace Radar.Domain.PullRequests;

/// <summary>
/// Represents the result of building a pull request review context.
/// Encapsulates either a successful context or an error state.
/// </summary>
public sealed record ReviewContextBuildResult(
    bool IsSuccess,
    PullRequestReviewContext? Context,
    IReadOnlyList<ContextWarning> Warnings,
    string? ErrorMessage)
{
    /// <summary>
    /// Indicates whether context generation succeeded.
    /// </summary>
    public bool IsSuccess { get; init; } = IsSuccess;

    /// <summary>
    /// The generated review context when successful.
    /// May be null when IsSuccess is false.
    /// </summary>
    public PullRequestReviewContext? Context { get; init; } = Context;

    /// <summary>
    /// Non-fatal warnings encountered during context generation (e.g., truncation, skipped files).
    /// </summary>
    public IReadOnlyList<ContextWarning> Warnings { get; init; }
        = Warnings;

    /// <summary>
    /// Optional error message explaining why context generation failed.
    /// Populated when IsSuccess is false.
    /// </summary>
    public string? ErrorMessage { get; init; } = ErrorMessage;
}
