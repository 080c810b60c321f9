/*
 * Holds one generated opinion on a pull request as an immutable record, combining review-run
 * identity, provider and model details, focus, depth, readiness, the text sections and prompt
 * metadata.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Record equality compares the lists by reference, not by their contents; OutputPath defaults to
/// null, and a with-expression produces a copy that carries it.
/// </summary>
public sealed record AuthorOpinionPack(
    string OpinionId,
    string ReviewRunId,
    PullRequestRef PullRequestRef,
    string PullRequestTitle,
    string RepositoryName,
    int PullRequestId,
    string PullRequestAuthor,
    DateTimeOffset GeneratedAtUtc,
    string ProviderId,
    string ProviderType,
    string ModelName,
    bool CodeMayHaveLeftMachine,
    AuthorOpinionFocus Focus,
    ReviewDepth Depth,
    AuthorOpinionReadiness Readiness,
    IReadOnlyList<string> Summary,
    IReadOnlyList<AuthorOpinionRecommendation> Recommendations,
    IReadOnlyList<string> QuestionsToAnswer,
    IReadOnlyList<string> SuggestedValidation,
    IReadOnlyList<string> Limitations,
    ReviewModelMetadata ModelMetadata,
    AuthorOpinionPromptMetadata PromptMetadata,
    string? OutputPath = null);
