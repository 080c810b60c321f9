/*
 * Contract for opening a URL asynchronously, with an optional cancellation token.
 */
namespace Radar.Domain.Browser;

public interface IExternalUrlLauncher
{
    Task OpenAsync(string url, CancellationToken cancellationToken = default);
}
