/*
 * Contracts for loading a stored author opinion as a preview and for building a request to rerun
 * it. The result's Preview is nullable and messages sit on both the result and the preview model,
 * so a result marked not found can still carry messages.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Markdown and RenderedHtml are nullable, so a preview can exist without any content to show.
/// </summary>
public sealed record AuthorOpinionPreviewModel(
    string OpinionId,
    AuthorOpinionHistoryEntry HistoryEntry,
    ReviewFileAvailability FileAvailability,
    string? Markdown,
    string? RenderedHtml,
    IReadOnlyList<MarkdownSectionSummary> Sections,
    IReadOnlyList<ReviewPreviewMessage> Messages,
    DateTimeOffset LoadedAt);

public sealed record AuthorOpinionPreviewResult(
    bool IsFound,
    AuthorOpinionPreviewModel? Preview,
    IReadOnlyList<ReviewPreviewMessage> Messages);

public sealed record AuthorOpinionRerunRequest(
    string SourceOpinionId,
    PullRequestRef PullRequest,
    string ProviderName,
    bool RefreshContext,
    bool RequireExternalProviderConfirmation,
    ReviewDepth Depth,
    AuthorOpinionFocus Focus);

public interface IAuthorOpinionPreviewService
{
    Task<AuthorOpinionPreviewResult> LoadAsync(
        string opinionId,
        CancellationToken cancellationToken);
}

public interface IAuthorOpinionRerunService
{
    /// <summary>
    /// The return type is nullable, so callers must handle the case where no rerun request is
    /// produced.
    /// </summary>
    Task<AuthorOpinionRerunRequest?> CreateRerunRequestAsync(
        string opinionId,
        CancellationToken cancellationToken);
}
