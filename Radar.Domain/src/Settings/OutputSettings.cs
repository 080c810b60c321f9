/*
 * Immutable record of output options, in which only Folder may be null.
 */
namespace Radar.Domain.Settings;

public sealed record OutputSettings(
    string? Folder,
    string FileNamePattern,
    bool IncludePromptMetadata);
