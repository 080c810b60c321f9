/*
 * Carries the outcome of a single JSON read: its status, any value, where a corrupt file was
 * moved, and the parse error.
 */
namespace Radar.Persistence.Common;

public sealed record JsonFileReadResult<T>(
    JsonFileReadStatus Status,
    T? Value,
    string? PreservedCorruptFilePath,
    Exception? Error)
{
    public bool IsCorrupt => Status == JsonFileReadStatus.Corrupt;
}
