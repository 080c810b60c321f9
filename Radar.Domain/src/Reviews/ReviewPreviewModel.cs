/*
 * Holds a loaded review preview: its history entry, file availability, Markdown with rendered
 * HTML, section summaries, messages and load time.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewPreviewModel(
    string ReviewRunId,
    ReviewHistoryEntry HistoryEntry,
    ReviewFileAvailability FileAvailability,
    string Markdown,
    string RenderedHtml,
    IReadOnlyList<MarkdownSectionSummary> Sections,
    IReadOnlyList<ReviewPreviewMessage> Messages,
    DateTimeOffset LoadedAt);
