/*
 * Sets, reads and deletes secrets by key; reading returns a nullable string, so absence must be
 * handled.
 */
namespace Radar.Domain.Secrets;

public interface ISecretStore
{
    Task SetSecretAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default);
}
