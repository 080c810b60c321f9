/*
 * Immutable record holding the outcome of testing a source-control connection.
 */
namespace Radar.Domain.Settings;

/// <summary>
/// ErrorCode and TechnicalMessage are optional and default to null when not supplied.
/// </summary>
public sealed record SourceControlConnectionTestResult(
    bool Succeeded,
    string ProviderName,
    SourceControlProviderType ProviderType,
    int RepositoryCount,
    TimeSpan Elapsed,
    string Message,
    IReadOnlyList<string> Warnings,
    string? ErrorCode = null,
    string? TechnicalMessage = null);
