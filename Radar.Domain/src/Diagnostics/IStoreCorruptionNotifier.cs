/*
 * Collects store corruption notices, lists the active ones for a store name, and dismisses them by
 * store.
 */
namespace Radar.Domain.Diagnostics;

public interface IStoreCorruptionNotifier
{
    void Report(StoreCorruptionNotice notice);

    IReadOnlyList<StoreCorruptionNotice> GetActiveNotices(string storeName);

    void Dismiss(string storeName);
}
