namespace Radar.Domain.PullRequests;

/// <summary>
/// Represents a non-fatal issue encountered while building review context.
/// Used to surface transparency (truncation, skipped files, etc.) without failing the entire operation.
/// </summary>
public sealed record ContextWarning(
    string Code,
    string Severity,
    string Message,
    string? FilePath)
{
    /// <summary>
    /// Machine-readable warning code (e.g., "file_truncated", "file_skipped").
    /// </summary>
    public string Code { get; init; } = Code;

    /// <summary>
    /// Severity level (e.g., "info", "warning"). Intended for UI or diagnostics use.
    /// </summary>
    public string Severity { get; init; } = Severity;

    /// <summary>
    /// Human-readable message describing the warning.
    /// </summary>
    public string Message { get; init; } = Message;

    /// <summary>
    /// Optional file path associated with the warning.
    /// </summary>
    public string? FilePath { get; init; } = FilePath;
}
