/*
 * Immutable record of one store corruption event, with an optional preserved file path.
 */
using System;

namespace Radar.Domain.Diagnostics;

public sealed record StoreCorruptionNotice(
    string Code,
    string StoreName,
    string FilePath,
    string? PreservedFilePath,
    DateTimeOffset OccurredAt);
