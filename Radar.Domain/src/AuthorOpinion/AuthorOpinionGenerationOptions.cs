/*
 * Bundles the settings for one author-opinion generation: provider and model, optional output,
 * temperature and context-window limits, focus, depth, and an optional related review run id.
 */
namespace Radar.Domain.AuthorOpinion;

using Radar.Domain.Reviews;

public sealed record AuthorOpinionGenerationOptions(
    string ProviderName,
    string Model,
    int? MaxOutputTokens,
    decimal? Temperature,
    bool PreferJson,
    AuthorOpinionFocus Focus,
    ReviewDepth Depth,
    bool IncludeExcludedFilesSummary,
    int? ContextWindow,
    string? RelatedReviewRunId = null);
