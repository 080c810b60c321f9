/*
 * Persists inbox items: loads all, upserts one, updates one by id through a function from old item
 * to new, prunes archived items by a cutoff time, and exposes a Changed event.
 */
namespace Radar.Domain.Inbox;

public interface IInboxStore
{
    event Action? Changed;

    Task<IReadOnlyList<InboxItem>> LoadAsync(CancellationToken cancellationToken);
    Task UpsertAsync(InboxItem item, CancellationToken cancellationToken);
    Task<InboxItem> UpdateAsync(string id, Func<InboxItem, InboxItem> update, CancellationToken cancellationToken);
    Task PruneArchivedAsync(DateTimeOffset archivedOlderThan, CancellationToken cancellationToken);
}
