/*
 * Keeps at most one corruption notice per store name, matched case-insensitively, in a concurrent
 * dictionary that Report fills and Dismiss clears.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;

namespace Radar.Domain.Diagnostics;

public sealed class StoreCorruptionNotifier : IStoreCorruptionNotifier
{
    private readonly ConcurrentDictionary<string, StoreCorruptionNotice> _notices = new(StringComparer.OrdinalIgnoreCase);

    public void Report(StoreCorruptionNotice notice)
    {
        // TryAdd keeps the first notice, so later reports for that store are dropped until Dismiss
        // removes it.
        _notices.TryAdd(notice.StoreName, notice);
    }

    public IReadOnlyList<StoreCorruptionNotice> GetActiveNotices(string storeName)
    {
        return _notices.TryGetValue(storeName, out StoreCorruptionNotice? notice)
            ? [notice]
            : [];
    }

    public void Dismiss(string storeName)
    {
        _notices.TryRemove(storeName, out _);
    }
}
