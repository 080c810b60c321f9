namespace Radar.Domain.PullRequests;

/// <summary>
/// Defines constraints applied when constructing a pull request review context.
/// These limits are designed to reduce token usage and manage cost in AI review workflows.
/// </summary>
public sealed record ReviewContextLimits(
    int MaxFiles,
    int MaxCharactersPerFile,
    int MaxTotalContextCharacters,
    int MaxFileContentFetchBytes,
    IReadOnlyList<string> ExcludePatterns)
{
    /// <summary>
    /// Maximum number of files to include in the context.
    /// </summary>
    public int MaxFiles { get; init; } = MaxFiles;

    /// <summary>
    /// Maximum number of characters allowed per file.
    /// </summary>
    public int MaxCharactersPerFile { get; init; } = MaxCharactersPerFile;

    /// <summary>
    /// Maximum total characters across all file contents.
    /// </summary>
    public int MaxTotalContextCharacters { get; init; } = MaxTotalContextCharacters;

    /// <summary>
    /// Maximum bytes to fetch when retrieving full file content from PR iteration changes.
    /// </summary>
    public int MaxFileContentFetchBytes { get; init; } = MaxFileContentFetchBytes;

    /// <summary>
    /// File path glob patterns to completely exclude from review context (lock files, generated files, etc.).
    /// </summary>
    public IReadOnlyList<string> ExcludePatterns { get; init; } = ExcludePatterns;

    /// <summary>
    /// Default limits safe for most pull requests.
    /// </summary>
    public static ReviewContextLimits Default { get; } = new(
        MaxFiles:                  50,
        MaxCharactersPerFile:      20000,
        MaxTotalContextCharacters: 120000,
        MaxFileContentFetchBytes:  512000,
        ExcludePatterns:           Array.Empty<string>());
}
