/*
 * Snapshot of monitoring state, check timing and degradation message.
 */
namespace Radar.Domain.Monitoring;

public sealed record MonitoringStatus(
    MonitoringStatusKind Kind,
    string? SourceName,
    int RepositoryCount,
    DateTimeOffset? LastCheckedAt,
    DateTimeOffset? NextCheckAt,
    string? DegradedMessage,
    bool IsChecking = false)
{
    /// <summary>
    /// Off, no source, zero repositories, no times, not checking.
    /// </summary>
    public static MonitoringStatus Initial { get; } = new(MonitoringStatusKind.Off, null, 0, null, null, null);
}
