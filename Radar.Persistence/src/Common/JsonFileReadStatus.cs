/*
 * Outcome of reading a JSON store file: absent, parsed or unreadable.
 */
namespace Radar.Persistence.Common;

public enum JsonFileReadStatus
{
    Missing = 0,
    Loaded = 1,
    Corrupt = 2
}
