namespace Radar.Domain.Secrets;

public interface ISecretStore
{
    Task SetSecretAsync(string key, string value, CancellationToken cancellationToken);
    Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken);
    Task DeleteSecretAsync(string key, CancellationToken cancellationToken);
}
