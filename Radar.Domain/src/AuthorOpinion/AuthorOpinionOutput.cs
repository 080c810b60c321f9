/*
 * Contracts for the author opinion generation pipeline, plus enums for a run's focus and stage.
 * The interface signatures chain into steps. A prompt is built from the review context and
 * options. The model response is parsed together with the model and prompt metadata. The resulting
 * AuthorOpinionPack is rendered to Markdown, and that Markdown is written to an output file. The
 * workflow service runs the whole generation behind a single call.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

public enum AuthorOpinionFocus
{
    Balanced = 0,
    RiskFirst = 1,
    AuthorPolish = 2,
    ReleaseReadiness = 3
}

public enum AuthorOpinionGenerationStage
{
    Queued = 0,
    FetchPullRequestDetails = 1,
    CollectChanges = 2,
    BuildContextWindow = 3,
    SendToModel = 4,
    ParseResponse = 5,
    GenerateMarkdown = 6,
    WriteOutput = 7,
    Completed = 8,
    Failed = 9,
    Cancelled = 10
}

public interface IAuthorOpinionPromptBuilder
{
    AuthorOpinionPromptBuildResult Build(
        PullRequestReviewContext context,
        AuthorOpinionGenerationOptions options);
}

public interface IAuthorOpinionResponseParser
{
    AuthorOpinionParseResult Parse(
        ReviewModelResponse response,
        PullRequestReviewContext context,
        AuthorOpinionGenerationOptions options,
        ReviewModelMetadata modelMetadata,
        AuthorOpinionPromptMetadata promptMetadata);
}

/// <summary>
/// Rendering needs both the pack and the context, so parsing has to finish before this step.
/// </summary>
public interface IAuthorOpinionMarkdownRenderer
{
    string Render(AuthorOpinionPack opinion, PullRequestReviewContext context);
}

public interface IAuthorOpinionOutputWriter
{
    /// <summary>
    /// The writer receives the rendered Markdown and the pack it came from, so Render must run
    /// before WriteAsync.
    /// </summary>
    Task<AuthorOpinionOutputFile> WriteAsync(
        string markdown,
        PullRequestReviewContext context,
        AuthorOpinionPack opinion,
        CancellationToken cancellationToken);
}

public interface IAuthorOpinionWorkflowService
{
    Task<AuthorOpinionGenerationResult> GenerateAsync(
        AuthorOpinionGenerationRequest request,
        CancellationToken cancellationToken);
}
