using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Request to ask a selected provider for an author-opinion pack.
/// </summary>
public sealed record AuthorOpinionGenerationRequest(
    PullRequestSummary PullRequest,
    string? ProviderName,
    bool RefreshContext,
    bool ConfirmExternalProvider,
    ReviewDepth Depth = ReviewDepth.Standard,
    AuthorOpinionFocus Focus = AuthorOpinionFocus.Balanced,
    string? RelatedReviewRunId = null,
    IProgress<AuthorOpinionGenerationProgress>? Progress = null);
