namespace Radar.Domain.Reviews;

/// <summary>
/// One markdown section: its heading, heading level and line-based bounds.
/// </summary>
public sealed record MarkdownSectionSummary(
    string Heading,
    int Level,
    int StartLine,
    int EndLine);
