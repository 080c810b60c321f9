/*
 * Describes a rerun of an earlier review run against a pull request.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

/// <summary>
/// Depth defaults to Standard when a caller omits it.
/// </summary>
public sealed record ReviewRerunRequest(
    string SourceReviewRunId,
    PullRequestRef PullRequest,
    string ReviewProfileId,
    string ProviderName,
    bool RefreshContext,
    bool RequireExternalProviderConfirmation,
    ReviewDepth Depth = ReviewDepth.Standard);
