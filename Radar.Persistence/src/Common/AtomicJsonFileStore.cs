/*
 * Reads, writes and read-modify-writes go through one SemaphoreSlim per full path. The semaphore
 * is static, so every store instance in the process shares it. The public methods acquire that
 * lock and then call the unlocked helpers. UpdateAsync holds the lock across its read, the
 * caller's callback and the write, so two updates to the same file cannot interleave. The lock is
 * not reentrant, so code running under it must not call back into the store for the same path. If
 * JSON parsing fails, the file is renamed aside and a Corrupt result is returned; other I/O errors
 * and cancellation propagate to the caller.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Radar.Persistence.Common;

/// <summary>
/// Reads and writes one JSON document per path. Writes go to a temp file that replaces the target,
/// updates run under a per-path lock, and a file that cannot be read is set aside beside the original.
/// </summary>
public sealed class AtomicJsonFileStore
{
    /// <summary>
    /// Keys are full paths, so a relative path and an absolute path to the same file share one
    /// lock. Keys are compared ordinally, so paths that differ only in letter case get separate
    /// locks. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathLocks = new(StringComparer.Ordinal);

    private readonly ILogger _logger;

    public AtomicJsonFileStore(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<JsonFileReadResult<T>> ReadAsync<T>(string path, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        var gate = LockFor(path);
        // The wait is placed before the try block. If cancellation interrupts the wait, the lock
        // was never acquired, and the finally block does not release it.
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadUnlockedAsync<T>(path, options, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task WriteAsync<T>(string path, T value, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        var gate = LockFor(path);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await WriteUnlockedAsync(path, value, options, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<TResult> UpdateAsync<T, TResult>(
        string path,
        JsonSerializerOptions options,
        Func<JsonFileReadResult<T>, (T Value, TResult Result)> update,
        CancellationToken cancellationToken)
    {
        var gate = LockFor(path);
        await gate.WaitAsync(cancellationToken);
        try
        {
            var read = await ReadUnlockedAsync<T>(path, options, cancellationToken);
            // The callback receives Missing, Loaded or Corrupt. If it throws, nothing is written,
            // the lock is still released, and the exception reaches the caller.
            var (value, result) = update(read);
            // The value returned by the callback is written even when it is unchanged.
            await WriteUnlockedAsync(path, value, options, cancellationToken);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory, so the same relative
    /// path maps to a different lock if the working directory changes.
    /// </summary>
    private static SemaphoreSlim LockFor(string path) => PathLocks.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));

    private async Task<JsonFileReadResult<T>> ReadUnlockedAsync<T>(string path, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            // A Missing result carries default(T), which is null for reference types.
            return new JsonFileReadResult<T>(JsonFileReadStatus.Missing, default, null, null);
        }

        try
        {
            // The stream is declared inside the try block, so it is disposed before the catch
            // block runs. This closes the file before Preserve tries to move it.
            await using var stream = File.OpenRead(path);
            // A file containing only the JSON literal null deserializes to a Loaded result with a
            // null value. Only JsonException is caught below.
            var value = await JsonSerializer.DeserializeAsync<T>(stream, options, cancellationToken);
            return new JsonFileReadResult<T>(JsonFileReadStatus.Loaded, value, null, null);
        }
        catch (JsonException ex)
        {
            // Preserve returns null when the rename fails. In that case the unreadable file stays
            // at its path, and the result reports Corrupt with no preserved path.
            var preserved = Preserve(path);
            _logger.LogWarning(ex, "JSON file {FilePath} could not be read; preserved as {PreservedFilePath}.", path, preserved ?? "(unavailable)");
            return new JsonFileReadResult<T>(JsonFileReadStatus.Corrupt, default, preserved, ex);
        }
    }

    private static async Task WriteUnlockedAsync<T>(string path, T value, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temp file is created in the target's directory, so the final step is a rename within
        // one volume. The random GUID keeps concurrent writers from colliding, and CreateNew
        // refuses any existing file with that name.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, value, options, cancellationToken);
                // The data is flushed and the stream closed before the move, so the target only
                // ever sees a complete document.
                await stream.FlushAsync(cancellationToken);
            }

            // overwrite replaces an existing target in one rename. Readers see either the old
            // content or the new, never a partly written file.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists. If serialization fails or is
            // cancelled, the leftover temp file is deleted and the target keeps its old content.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private string? Preserve(string path)
    {
        // The suffix is a UTC timestamp down to milliseconds. If a file with that name already
        // exists, File.Move throws IOException and the method returns null.
        var preservedPath = $"{path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}";
        try
        {
            File.Move(path, preservedPath);
            return preservedPath;
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Corrupt JSON file {FilePath} could not be set aside.", path);
            // A null return tells the caller the unreadable file is still at its original path.
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Corrupt JSON file {FilePath} could not be set aside.", path);
            return null;
        }
    }
}
