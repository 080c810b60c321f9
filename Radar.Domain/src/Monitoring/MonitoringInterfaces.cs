/*
 * Monitoring contract: exposes current status with a change event, pauses and resumes
 * asynchronously, and requests an immediate check; its state is loaded and saved through a
 * separate store.
 */
namespace Radar.Domain.Monitoring;

public interface IMonitoringService
{
    MonitoringStatus Status { get; }
    event Action StatusChanged;
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous and returns nothing, so the check itself does not complete within this call's
    /// return.
    /// </summary>
    void RequestCheckNow();
}

public interface IMonitoringStateStore
{
    Task<MonitoringState> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(MonitoringState state, CancellationToken cancellationToken);
}
