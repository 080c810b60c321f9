using Radar.Domain.Browser;

namespace Radar.Application.Browser;

/// <summary>
/// Opens a web address in the user's browser through the operating system's opener.
/// </summary>
public sealed class ExternalUrlLauncher : IExternalUrlLauncher
{
    public Task OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Only http and https addresses are opened.", nameof(url));
        }

        SystemOpener.Open(uri.AbsoluteUri);
        return Task.CompletedTask;
    }
}
