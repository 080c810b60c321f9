/*
 * Each inbox change runs as one AtomicJsonFileStore.UpdateAsync call, a read-modify-write done
 * under the per-path file lock, so concurrent changes in the process are applied one after
 * another. Unwrap turns every read into a list. A missing file becomes an empty list, and so does
 * a corrupt file that was moved aside. A corrupt file still in place makes Unwrap throw, which
 * aborts the write. Changed is raised only after a change has been written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Radar.Domain.Inbox;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.Inbox;

/// <summary>
/// The inbox items, kept in <c>inbox.json</c> beside the settings file. An unreadable file is set
/// aside and the inbox starts empty.
/// </summary>
public sealed class JsonInboxStore : IInboxStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The converter
    /// stores enums as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<JsonInboxStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public JsonInboxStore(ISettingsPathProvider pathProvider, ILogger<JsonInboxStore> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        // The file store logs under this store's logger category.
        _fileStore = new AtomicJsonFileStore(logger);
    }

    /// <summary>
    /// Raised on the calling thread after the write has finished and the file lock has been
    /// released. It is not raised if the update throws.
    /// </summary>
    public event Action? Changed;

    public async Task<IReadOnlyList<InboxItem>> LoadAsync(CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<IReadOnlyList<InboxItem>>(GetInboxPath(), JsonOptions, cancellationToken);
        return Unwrap(read);
    }

    public async Task UpsertAsync(InboxItem item, CancellationToken cancellationToken)
    {
        await _fileStore.UpdateAsync<IReadOnlyList<InboxItem>, bool>(
            GetInboxPath(),
            JsonOptions,
            read =>
            {
                var items = Unwrap(read).ToList();
                // Ids are compared case-insensitively. A match is replaced at its current
                // position; otherwise the item is appended to the end.
                var index = items.FindIndex(candidate => string.Equals(candidate.Id, item.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    items[index] = item;
                }
                else
                {
                    items.Add(item);
                }

                return (items, true);
            },
            cancellationToken);
        Changed?.Invoke();
    }

    public async Task<InboxItem> UpdateAsync(string id, Func<InboxItem, InboxItem> update, CancellationToken cancellationToken)
    {
        var updated = await _fileStore.UpdateAsync<IReadOnlyList<InboxItem>, InboxItem>(
            GetInboxPath(),
            JsonOptions,
            read =>
            {
                var items = Unwrap(read).ToList();
                var index = items.FindIndex(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    // Throwing inside the callback happens before the write, so the file stays as
                    // it was and the exception propagates from UpdateAsync.
                    throw new KeyNotFoundException($"Inbox item '{id}' was not found.");
                }

                // The caller's delegate runs while the file lock is held. Its result is returned
                // both as the stored item and as the method's return value.
                items[index] = update(items[index]);
                return (items, items[index]);
            },
            cancellationToken);
        Changed?.Invoke();
        return updated;
    }

    public async Task PruneArchivedAsync(DateTimeOffset archivedOlderThan, CancellationToken cancellationToken)
    {
        var removed = await _fileStore.UpdateAsync<IReadOnlyList<InboxItem>, int>(
            GetInboxPath(),
            JsonOptions,
            read =>
            {
                var items = Unwrap(read).ToList();
                // Items without an ArchivedAt value are aged by UpdatedAt instead. The comparison
                // is strict, so an item archived exactly at the cutoff is kept. For example, with
                // a cutoff of midnight, an item archived one second before midnight is removed.
                var removedCount = items.RemoveAll(item => item.IsArchived && (item.ArchivedAt ?? item.UpdatedAt) < archivedOlderThan);
                return (items, removedCount);
            },
            cancellationToken);
        // The file is rewritten even when nothing matched, but subscribers are only notified when
        // at least one item was removed.
        if (removed > 0)
        {
            Changed?.Invoke();
        }
    }

    private IReadOnlyList<InboxItem> Unwrap(JsonFileReadResult<IReadOnlyList<InboxItem>> read)
    {
        if (read.IsCorrupt)
        {
            if (read.PreservedCorruptFilePath is null)
            {
                // This throw happens inside the update callback, so a corrupt file that could not
                // be set aside is never replaced by a new empty list.
                throw new InvalidOperationException("The inbox file exists but could not be read, so it was not overwritten.", read.Error);
            }

            _logger.LogWarning("The inbox file was unreadable and was set aside; the inbox starts empty. Preserved file: {PreservedFilePath}", read.PreservedCorruptFilePath);
        }

        // A missing file, a moved-aside corrupt file and a file containing JSON null all produce
        // an empty list.
        return read.Value ?? Array.Empty<InboxItem>();
    }

    /// <summary>
    /// The inbox file lives in the same directory as the settings file reported by the path
    /// provider.
    /// </summary>
    private string GetInboxPath()
        => Path.Combine(Path.GetDirectoryName(_pathProvider.SettingsFilePath)!, "inbox.json");
}
