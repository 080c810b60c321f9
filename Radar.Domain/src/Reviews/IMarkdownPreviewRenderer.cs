/*
 * Renders markdown to HTML and extracts its section summaries, with maxSections defaulting to 200.
 */
namespace Radar.Domain.Reviews;

public interface IMarkdownPreviewRenderer
{
    string RenderToSafeHtml(string markdown);
    IReadOnlyList<MarkdownSectionSummary> ExtractSections(string markdown, int maxSections = 200);
}
