/*
 * Drives one review run through a fixed chain of stages and returns a ReviewGenerationResult
 * whether or not the run succeeds. The ReviewRun record is rebuilt with `with` at each step, so
 * its provider, status and counts grow as the run advances, and FailAsync receives whatever
 * snapshot exists when the failure happens. Each stage is reported before its work, and
 * ReviewProgressStageTracker maps those reports onto rows in the same order. Every exit saves a
 * history entry: success, early rejection, cancellation or exception. The message list gathers
 * prompt, parser and verification messages plus any final error for the caller.
 */
using Microsoft.Extensions.Logging;
using Radar.Application.PullRequests;
using Radar.Domain.GenAI;
using Radar.Domain.Licensing;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using Radar.GenAI;

namespace Radar.Application.Reviews;

/// <summary>
/// Runs one single-pass review: licence gate, provider checks, context, prompt, model call, parse,
/// evidence, verification, Markdown pack and history. A failed or cancelled run is saved in the
/// history with its error as well.
/// </summary>
public sealed class ReviewOrchestrator : IReviewOrchestrator
{
    private readonly IFeatureGate _featureGate;
    private readonly ISettingsService _settingsService;
    private readonly IPullRequestReviewContextBuilder _contextBuilder;
    private readonly IReviewProfileCatalog _profiles;
    private readonly IReviewPromptBuilder _promptBuilder;
    private readonly ReviewModelClientFactory _clientFactory;
    private readonly IReviewResponseParser _parser;
    private readonly IFindingEvidenceService _evidence;
    private readonly IFindingVerificationService _verification;
    private readonly IReviewMarkdownRenderer _renderer;
    private readonly IReviewOutputWriter _outputWriter;
    private readonly IReviewHistoryStore _history;
    private readonly ILogger<ReviewOrchestrator> _logger;

    public ReviewOrchestrator(
        IFeatureGate featureGate,
        ISettingsService settingsService,
        IPullRequestReviewContextBuilder contextBuilder,
        IReviewProfileCatalog profiles,
        IReviewPromptBuilder promptBuilder,
        ReviewModelClientFactory clientFactory,
        IReviewResponseParser parser,
        IFindingEvidenceService evidence,
        IFindingVerificationService verification,
        IReviewMarkdownRenderer renderer,
        IReviewOutputWriter outputWriter,
        IReviewHistoryStore history,
        ILogger<ReviewOrchestrator> logger)
    {
        _featureGate = featureGate;
        _settingsService = settingsService;
        _contextBuilder = contextBuilder;
        _profiles = profiles;
        _promptBuilder = promptBuilder;
        _clientFactory = clientFactory;
        _parser = parser;
        _evidence = evidence;
        _verification = verification;
        _renderer = renderer;
        _outputWriter = outputWriter;
        _history = history;
        _logger = logger;
    }

    public async Task<ReviewGenerationResult> GenerateReviewAsync(ReviewGenerationRequest request, CancellationToken cancellationToken)
    {
        var pullRequest = request.PullRequest;
        var messages = new List<ReviewGenerationMessage>();
        // The run starts with an empty provider type and model and one estimated model call. These
        // are filled in once the provider is known and after verification.
        var run = new ReviewRun(
            Id: Guid.NewGuid().ToString("N"),
            PullRequest: pullRequest.ToRef(),
            PullRequestTitle: pullRequest.Title,
            RepositoryName: pullRequest.RepositoryName,
            PullRequestId: pullRequest.PullRequestId,
            ProviderName: request.ProviderName,
            ProviderType: string.Empty,
            Model: string.Empty,
            ReviewProfileId: request.ReviewProfileId,
            Status: ReviewRunStatus.Queued,
            StartedAt: DateTimeOffset.UtcNow,
            CompletedAt: null,
            Duration: null,
            CodeMayHaveLeftMachine: false,
            OutputFilePath: string.Empty,
            ErrorCode: null,
            ErrorMessage: null,
            Depth: request.Depth,
            ExecutionMode: ReviewExecutionMode.SinglePass,
            EstimatedModelCalls: 1,
            PassCount: 1,
            Trigger: request.Trigger);
        // Stays null until the context is built, so a failure before that point saves zero file
        // counts and no truncation flag.
        PullRequestReviewContext? context = null;
        // The Queued report goes out before any check, so the progress view shows the run even
        // when the licence gate rejects it at once.
        Report(request, ReviewGenerationStage.Queued, ReviewRunStatus.Queued, "Queued", string.Empty);

        try
        {
            var gate = await _featureGate.CanGenerateAsync(cancellationToken);
            if (!gate.CanGenerate)
            {
                // A gate result without its own code or message falls back to the trial-expired
                // code and a generic text.
                return await FailAsync(request, run, context, messages, gate.Code ?? LicenseErrorCodes.TrialExpired,
                    gate.Message ?? "Review generation is not available with the current license.");
            }

            var settings = await _settingsService.LoadAsync(cancellationToken);
            // Only an enabled provider with a matching name (case-insensitive) is accepted. A
            // disabled provider with the right name fails here just like a missing one.
            var provider = EnabledProvider(settings, request.ProviderName);
            if (provider is null)
            {
                return await FailAsync(request, run, context, messages, "provider_not_found", ProviderNotFound(request.ProviderName));
            }

            // The model name comes from Model, then DeploymentName, and otherwise stays empty.
            // JSON output is preferred unless the provider turns it off.
            var model = provider.Model ?? provider.DeploymentName ?? string.Empty;
            var preferJson = provider.PreferJsonOutput ?? true;
            // Provider details are recorded before the confirmation check, so even a rejected
            // run's history names the provider and model.
            run = run with
            {
                ProviderName = provider.Name,
                ProviderType = provider.Type.ToString(),
                Model = model,
                CodeMayHaveLeftMachine = provider.CodeMayLeaveMachine
            };
            if (provider.CodeMayLeaveMachine && !request.ConfirmExternalProvider)
            {
                // No code has been sent at this point, so the saved run clears the may-have-left
                // flag that was set just above.
                return await FailAsync(request, run with { CodeMayHaveLeftMachine = false }, context, messages, "external_provider_not_confirmed",
                    $"Provider '{provider.Name}' may send code to a service outside this machine. Confirm the external provider before generating a review.");
            }

            run = run with { Status = ReviewRunStatus.FetchingContext };
            Report(request, ReviewGenerationStage.FetchPullRequestDetails, run.Status, "Fetching pull request details",
                $"{ReviewDisplayFormat.PullRequestIdLabel(pullRequest.Source, pullRequest.PullRequestId)} in {pullRequest.RepositoryName}");
            var built = await _contextBuilder.BuildAsync(run.PullRequest, ReviewContextLimitsFactory.FromSettings(settings), cancellationToken);
            // A builder result counts as a failure when it is not marked successful or carries no
            // context. Both cases end the run with context_failed.
            if (!built.IsSuccess || built.Context is null)
            {
                return await FailAsync(request, run, context, messages, "context_failed",
                    built.ErrorMessage ?? "The pull request's changes could not be collected.");
            }

            context = built.Context;
            // The excluded files go out as "path — detail" strings, using the same fallback order
            // as the Markdown list. The tracker replaces its own excluded list with them.
            Report(request, ReviewGenerationStage.CollectChanges, run.Status, "Collected changed files",
                $"{context.IncludedFiles.Count} included, {context.ExcludedFiles.Count} excluded",
                context.ExcludedFiles.Select(file => $"{file.Path} — {file.ExclusionDetail ?? file.ExclusionReason?.ToString() ?? "excluded"}").ToArray());

            var profile = _profiles.GetProfile(request.ReviewProfileId);
            // An unknown profile id resolves to the default profile, and the run records the id
            // actually used rather than the one requested.
            run = run with { ReviewProfileId = profile.Id, Status = ReviewRunStatus.BuildingPrompt };
            Report(request, ReviewGenerationStage.BuildContextWindow, run.Status, "Building the review prompt", profile.DisplayName);
            var prompt = _promptBuilder.Build(context, profile, new ReviewPromptOptions(
                provider.Name,
                model,
                provider.MaxOutputTokens,
                provider.Temperature,
                preferJson,
                request.IncludePromptMetadata,
                IncludeExcludedFilesSummary: true,
                provider.ContextWindow));
            // Prompt messages are kept before the success check, so a failed prompt still returns
            // its messages to the caller.
            messages.AddRange(prompt.Messages);
            // A prompt also counts as failed when it claims success but lacks the model request or
            // the metadata, because the steps below need both.
            if (!prompt.IsSuccess || prompt.ModelRequest is null || prompt.Metadata is null)
            {
                return await FailAsync(request, run, context, messages, "prompt_failed",
                    string.IsNullOrWhiteSpace(prompt.ErrorMessage) ? "The review prompt could not be built." : prompt.ErrorMessage);
            }

            // The same client serves the main call and the verification calls below.
            var client = await _clientFactory.CreateAsync(provider, cancellationToken);
            run = run with { Status = ReviewRunStatus.WaitingForModel };
            Report(request, ReviewGenerationStage.SendToModel, run.Status, "Waiting for the model", $"{provider.Name} · {model}");
            var response = await client.CompleteAsync(prompt.ModelRequest, cancellationToken);
            if (!response.IsSuccess)
            {
                return await FailAsync(request, run, context, messages, response.Error?.Code ?? "model_failed",
                    response.Error?.Message ?? "The model returned no answer.");
            }

            // Built once from the response and passed to the parser, so the review records the
            // model that actually answered.
            var modelMetadata = ModelMetadata(provider, model, response);

            run = run with { Status = ReviewRunStatus.ParsingResponse };
            Report(request, ReviewGenerationStage.ParseResponse, run.Status, "Parsing the review", $"Model answered in {ReviewDisplayFormat.LatencyLabel(response.Duration)}");
            // The shared message list is passed in, so the parser can add its own messages next to
            // the prompt's.
            var review = _parser.Parse(response, context, profile, modelMetadata, prompt.Metadata, messages);
            // When the pack settings are absent, the defaults decide both the evidence step and
            // the verification step below.
            var packSettings = settings.ReviewPackContext ?? ReviewPackContextSettings.Default;
            if (packSettings.IncludeFindingEvidence)
            {
                // The per-finding snippet count and the nearby-line window come from the built-in
                // defaults. The line limit, character limit and inclusion switches come from
                // settings. Diff hunks are preferred, with both fallbacks enabled.
                review = await _evidence.AttachEvidenceAsync(review, context, new FindingEvidenceOptions(
                    MaxSnippetsPerFinding: FindingEvidenceOptions.Default.MaxSnippetsPerFinding,
                    MaxSnippetLines: packSettings.MaxEvidenceSnippetLines,
                    MaxSnippetCharacters: packSettings.MaxEvidenceSnippetCharacters,
                    NearbyLineWindow: FindingEvidenceOptions.Default.NearbyLineWindow,
                    IncludeEvidenceForQuestions: packSettings.IncludeEvidenceForQuestions,
                    IncludeEvidenceForLowConfidenceFindings: packSettings.IncludeEvidenceForLowConfidenceFindings,
                    IncludeEvidenceInCopyDrafts: packSettings.IncludeEvidenceInCopiedCommentsByDefault,
                    PreferDiffHunks: true,
                    FallBackToFileExcerpt: true,
                    FallBackToFileSummary: true), cancellationToken);
            }

            // Counts only findings whose confidence is "High" in any letter case: "high" counts,
            // "Medium" does not.
            var highConfidence = review.Findings.Count(finding => string.Equals(finding.Confidence, "High", StringComparison.OrdinalIgnoreCase));
            // The run status stays ParsingResponse through this stage. The detail shows the
            // smaller of the high-confidence count and the limit, e.g. 5 findings with a limit of
            // 3 reports "3 high-confidence finding(s)".
            Report(request, ReviewGenerationStage.VerifyFindings, run.Status, "Cross-checking findings",
                packSettings.VerifyHighConfidenceFindings && highConfidence > 0
                    ? $"{Math.Min(highConfidence, packSettings.MaxFindingVerificationRequests)} high-confidence finding(s)"
                    : "Nothing to cross-check");
            if (packSettings.VerifyHighConfidenceFindings && highConfidence > 0)
            {
                review = await _verification.VerifyFindingsAsync(
                    review,
                    context,
                    new ReviewModelClientCall(provider.Name, model, provider.MaxOutputTokens, provider.Temperature, preferJson, client.CompleteAsync),
                    FindingVerificationOptions.Default with
                    {
                        Enabled = true,
                        MaxFindingsPerReview = packSettings.MaxFindingVerificationRequests
                    },
                    messages,
                    cancellationToken);
                // The estimate is one main call plus the capped number of checks, e.g. 5
                // high-confidence findings with a limit of 3 gives 4. Without verification it
                // stays 1.
                run = run with { EstimatedModelCalls = 1 + Math.Min(highConfidence, packSettings.MaxFindingVerificationRequests) };
            }

            run = run with { Status = ReviewRunStatus.RenderingMarkdown };
            Report(request, ReviewGenerationStage.GenerateMarkdown, run.Status, "Generating the Markdown pack", $"{review.Findings.Count} finding(s)");
            // The renderer sees the run in its RenderingMarkdown state, before the completion time
            // and output path exist. Prompt metadata is included only when both the request and
            // the output settings ask for it.
            var markdown = _renderer.Render(review, context, run, request.IncludePromptMetadata && settings.Output.IncludePromptMetadata);

            run = run with { Status = ReviewRunStatus.WritingOutput };
            Report(request, ReviewGenerationStage.WriteOutput, run.Status, "Writing the review pack", string.Empty);
            var outputFile = await _outputWriter.WriteAsync(markdown, context, run, profile, cancellationToken);

            var completedAt = DateTimeOffset.UtcNow;
            // Duration counts from StartedAt, so it includes the licence check, the context fetch
            // and the model wait.
            run = run with
            {
                Status = ReviewRunStatus.Completed,
                CompletedAt = completedAt,
                Duration = completedAt - run.StartedAt,
                OutputFilePath = outputFile.FilePath
            };
            // The history save ignores the caller's token, so a cancellation that arrives now does
            // not drop the record of a pack already written. Only this success entry carries the
            // structured review and the parse outcome.
            await _history.SaveAsync(
                new ReviewHistoryEntry(run, context.IncludedFiles.Count, context.ExcludedFiles.Count, context.Metrics.WasTotalContextTruncated, completedAt,
                    StructuredReviewResult: review, ParseOutcome: review.ParseOutcome),
                CancellationToken.None);
            Report(request, ReviewGenerationStage.Completed, run.Status, "Review pack ready", outputFile.FileName);
            return new ReviewGenerationResult(true, run, review, outputFile, messages, string.Empty);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's own token ends as Cancelled. An
            // OperationCanceledException raised while that token is not cancelled goes to the
            // general handler below as review_failed.
            return await FailAsync(request, run, context, messages, "cancelled", "Review generation was cancelled.", ReviewRunStatus.Cancelled);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Review generation failed for PR {PullRequestId}.", pullRequest.PullRequestId);
            // Any other exception is logged with the pull request id and saved with its message
            // under review_failed.
            return await FailAsync(request, run, context, messages, "review_failed", exception.Message);
        }
    }

    /// <summary>
    /// Ends a run in the given status, which is Failed unless the caller passes Cancelled. It
    /// stamps the completion time, duration and error, appends the error to the messages, saves and
    /// reports the run, then returns a failed result.
    /// </summary>
    private async Task<ReviewGenerationResult> FailAsync(
        ReviewGenerationRequest request,
        ReviewRun run,
        PullRequestReviewContext? context,
        List<ReviewGenerationMessage> messages,
        string errorCode,
        string errorMessage,
        ReviewRunStatus status = ReviewRunStatus.Failed)
    {
        var completedAt = DateTimeOffset.UtcNow;
        run = run with
        {
            Status = status,
            CompletedAt = completedAt,
            Duration = completedAt - run.StartedAt,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage
        };
        // The error is added last, so the caller sees it after any earlier prompt, parser or
        // verification messages.
        messages.Add(new ReviewGenerationMessage(errorCode, "Error", errorMessage, string.Empty));
        try
        {
            // Saved with CancellationToken.None so a cancelled run is still recorded. File counts
            // and the truncation flag fall back to zero and false when no context was built.
            await _history.SaveAsync(
                new ReviewHistoryEntry(run, context?.IncludedFiles.Count ?? 0, context?.ExcludedFiles.Count ?? 0, context?.Metrics.WasTotalContextTruncated ?? false, completedAt),
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            // A history failure is only logged, so the caller still gets the original error
            // instead of the save error.
            _logger.LogWarning(exception, "The failed review run {ReviewRunId} could not be saved in the history.", run.Id);
        }

        Report(request, status == ReviewRunStatus.Cancelled ? ReviewGenerationStage.Cancelled : ReviewGenerationStage.Failed, status,
            status == ReviewRunStatus.Cancelled ? "Cancelled" : "Review generation failed", errorMessage);
        // The failed result has no review and an output file with an empty path and name and a
        // size of 0.
        return new ReviewGenerationResult(false, run, null, new ReviewOutputFile(string.Empty, string.Empty, 0, completedAt), messages, errorMessage);
    }

    /// <summary>The enabled provider of that name, if any.</summary>
    internal static GenAiProviderSettings? EnabledProvider(RadarSettings settings, string? providerName)
        => settings.GenAi.Providers.FirstOrDefault(candidate =>
            candidate.IsEnabled && string.Equals(candidate.Name, providerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The name is quoted as given, so a null name shows as ''.
    /// </summary>
    internal static string ProviderNotFound(string? providerName)
        => $"No enabled GenAI provider is named '{providerName}'. Check the providers in Settings.";

    /// <summary>The provider and model that answered, with the usage the response reports.</summary>
    internal static ReviewModelMetadata ModelMetadata(GenAiProviderSettings provider, string model, ReviewModelResponse response)
        => new(
            provider.Name,
            provider.Type.ToString(),
            string.IsNullOrWhiteSpace(response.Model) ? model : response.Model,
            response.Usage?.PromptTokens,
            response.Usage?.CompletionTokens,
            response.Usage?.TotalTokens,
            response.FinishReason,
            response.Duration);

    /// <summary>
    /// With no progress reporter this does nothing. Every report is tagged SinglePass and stamped
    /// with the current time, and only the CollectChanges report passes an excluded-file list.
    /// </summary>
    private static void Report(
        ReviewGenerationRequest request,
        ReviewGenerationStage stage,
        ReviewRunStatus status,
        string message,
        string detail,
        IReadOnlyList<string>? excludedFiles = null)
        => request.Progress?.Report(new ReviewGenerationProgress(stage, status, message, detail, DateTimeOffset.UtcNow, ReviewExecutionMode.SinglePass, excludedFiles));
}
