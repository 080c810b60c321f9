/*
 * Caches per-pull-request context metadata: loads every entry at once and saves one at a time.
 */
namespace Radar.Domain.PullRequests;

public interface IPullRequestContextMetadataCache
{
    Task<IReadOnlyList<PullRequestContextMetadata>> LoadAllAsync(CancellationToken cancellationToken);
    Task SaveAsync(PullRequestContextMetadata metadata, CancellationToken cancellationToken);
}
