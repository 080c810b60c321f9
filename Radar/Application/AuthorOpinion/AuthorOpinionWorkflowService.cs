/*
 * Drives one author-opinion run from the request to a saved pack. A single history entry is
 * created up front with a new id and Queued status, then replaced with a changed copy at each
 * stage. Because of that, what has been learnt so far (provider, model, file counts) is kept when
 * a later step fails. Each stage reports progress through the request's optional progress sink
 * before it starts work. Every early exit and caught exception goes through FailAsync, which
 * stamps the error, saves the entry and reports Failed or Cancelled. Only a complete run saves a
 * Completed entry and returns the opinion and the written file.
 */
using Microsoft.Extensions.Logging;
using Radar.Application.PullRequests;
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Licensing;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using Radar.GenAI;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Runs one author opinion: licence gate, provider checks, context, prompt, model call, parse,
/// Markdown pack and history. A failed or cancelled run is saved in the history with its error as well.
/// </summary>
public sealed class AuthorOpinionWorkflowService : IAuthorOpinionWorkflowService
{
    private readonly IFeatureGate _featureGate;
    private readonly ISettingsService _settingsService;
    private readonly IPullRequestReviewContextBuilder _contextBuilder;
    private readonly IAuthorOpinionPromptBuilder _promptBuilder;
    private readonly ReviewModelClientFactory _clientFactory;
    private readonly IAuthorOpinionResponseParser _parser;
    private readonly IAuthorOpinionMarkdownRenderer _renderer;
    private readonly IAuthorOpinionOutputWriter _outputWriter;
    private readonly IAuthorOpinionHistoryStore _history;
    private readonly ILogger<AuthorOpinionWorkflowService> _logger;

    public AuthorOpinionWorkflowService(
        IFeatureGate featureGate,
        ISettingsService settingsService,
        IPullRequestReviewContextBuilder contextBuilder,
        IAuthorOpinionPromptBuilder promptBuilder,
        ReviewModelClientFactory clientFactory,
        IAuthorOpinionResponseParser parser,
        IAuthorOpinionMarkdownRenderer renderer,
        IAuthorOpinionOutputWriter outputWriter,
        IAuthorOpinionHistoryStore history,
        ILogger<AuthorOpinionWorkflowService> logger)
    {
        _featureGate = featureGate;
        _settingsService = settingsService;
        _contextBuilder = contextBuilder;
        _promptBuilder = promptBuilder;
        _clientFactory = clientFactory;
        _parser = parser;
        _renderer = renderer;
        _outputWriter = outputWriter;
        _history = history;
        _logger = logger;
    }

    public async Task<AuthorOpinionGenerationResult> GenerateAsync(AuthorOpinionGenerationRequest request, CancellationToken cancellationToken)
    {
        var pullRequest = request.PullRequest;
        var messages = new List<AuthorOpinionGenerationMessage>();
        var startedAt = DateTimeOffset.UtcNow;
        var entry = new AuthorOpinionHistoryEntry(
            OpinionId: Guid.NewGuid().ToString("N"),
            RelatedReviewRunId: request.RelatedReviewRunId ?? string.Empty,
            PullRequest: pullRequest.ToRef(),
            PullRequestTitle: pullRequest.Title,
            RepositoryName: pullRequest.RepositoryName,
            PullRequestId: pullRequest.PullRequestId,
            PullRequestAuthor: pullRequest.AuthorDisplayName,
            SourceProvider: pullRequest.SourceProviderName ?? pullRequest.Source.ToString(),
            ProviderName: request.ProviderName ?? string.Empty,
            ProviderType: string.Empty,
            Model: string.Empty,
            CodeMayHaveLeftMachine: false,
            Focus: request.Focus,
            Depth: request.Depth,
            Readiness: AuthorOpinionReadiness.InsufficientContext,
            RecommendationCounts: new AuthorOpinionRecommendationCounts(0, 0, 0),
            Status: AuthorOpinionRunStatus.Queued,
            StartedAt: startedAt,
            CompletedAt: null,
            Duration: null,
            IncludedFileCount: 0,
            ExcludedFileCount: 0,
            WasContextTruncated: false,
            OutputFilePath: null,
            ErrorCode: null,
            ErrorMessage: null,
            RecordedAt: startedAt);
        // Queued is reported before the licence check, so a listener sees the run even when it
        // stops at the gate.
        Report(request, AuthorOpinionGenerationStage.Queued, entry.Status, "Queued", null);

        try
        {
            // The licence gate runs before settings are loaded; when the gate gives no code, the
            // trial-expired code is used.
            var gate = await _featureGate.CanGenerateAsync(cancellationToken);
            if (!gate.CanGenerate)
            {
                return await FailAsync(request, entry, messages, gate.Code ?? LicenseErrorCodes.TrialExpired,
                    gate.Message ?? "Author opinion generation is not available with the current license.");
            }

            var settings = await _settingsService.LoadAsync(cancellationToken);
            // A null provider ends the run before any provider details are written to the entry,
            // so the failure keeps the requested name.
            var provider = ReviewOrchestrator.EnabledProvider(settings, request.ProviderName);
            if (provider is null)
            {
                return await FailAsync(request, entry, messages, "provider_not_found", ReviewOrchestrator.ProviderNotFound(request.ProviderName));
            }

            var model = provider.Model ?? provider.DeploymentName ?? string.Empty;
            // Provider and model are recorded before the confirmation check, so a refused run is
            // saved with the provider that needed confirmation.
            entry = entry with { ProviderName = provider.Name, ProviderType = provider.Type.ToString(), Model = model };
            // A provider that may send code off the machine needs ConfirmExternalProvider on the
            // request; without it the run fails before any context is fetched or sent.
            if (provider.CodeMayLeaveMachine && !request.ConfirmExternalProvider)
            {
                return await FailAsync(request, entry, messages, "external_provider_not_confirmed",
                    $"Provider '{provider.Name}' may send code to a service outside this machine. Confirm the external provider before generating an author opinion.");
            }

            // CodeMayHaveLeftMachine is set only once confirmation has passed, right before
            // context collection starts.
            entry = entry with { CodeMayHaveLeftMachine = provider.CodeMayLeaveMachine, Status = AuthorOpinionRunStatus.FetchingContext };
            Report(request, AuthorOpinionGenerationStage.FetchPullRequestDetails, entry.Status, "Fetching pull request details",
                $"{ReviewDisplayFormat.PullRequestIdLabel(pullRequest.Source, pullRequest.PullRequestId)} in {pullRequest.RepositoryName}");
            // The context limits come from the same settings snapshot that was used to pick the
            // provider.
            var built = await _contextBuilder.BuildAsync(entry.PullRequest, ReviewContextLimitsFactory.FromSettings(settings), cancellationToken);
            if (!built.IsSuccess || built.Context is null)
            {
                return await FailAsync(request, entry, messages, "context_failed",
                    built.ErrorMessage ?? "The pull request's changes could not be collected.");
            }

            var context = built.Context;
            // File counts and truncation are stored now, so a failure in the prompt, model or
            // parse stages still records them.
            entry = entry with
            {
                IncludedFileCount = context.IncludedFiles.Count,
                ExcludedFileCount = context.ExcludedFiles.Count,
                WasContextTruncated = context.Metrics.WasTotalContextTruncated
            };
            Report(request, AuthorOpinionGenerationStage.CollectChanges, entry.Status, "Collected changed files",
                $"{context.IncludedFiles.Count} included, {context.ExcludedFiles.Count} excluded");

            entry = entry with { Status = AuthorOpinionRunStatus.BuildingPrompt };
            Report(request, AuthorOpinionGenerationStage.BuildContextWindow, entry.Status, "Building the author-facing prompt", $"Focus {request.Focus}, depth {request.Depth}");
            // PreferJson defaults to true when the provider leaves it unset, and the
            // excluded-files summary is always requested.
            var options = new AuthorOpinionGenerationOptions(
                provider.Name,
                model,
                provider.MaxOutputTokens,
                provider.Temperature,
                provider.PreferJsonOutput ?? true,
                request.Focus,
                request.Depth,
                IncludeExcludedFilesSummary: true,
                provider.ContextWindow,
                request.RelatedReviewRunId);
            var prompt = _promptBuilder.Build(context, options);
            // Prompt messages are added before the success check, so they also appear in a failure
            // result.
            messages.AddRange(prompt.Messages);
            // A successful build must also carry a request and metadata; if either is missing it
            // counts as a failed prompt, using the builder's error text when there is some.
            if (!prompt.IsSuccess || prompt.ModelRequest is null || prompt.Metadata is null)
            {
                return await FailAsync(request, entry, messages, "prompt_failed",
                    string.IsNullOrWhiteSpace(prompt.ErrorMessage) ? "The author-opinion prompt could not be built." : prompt.ErrorMessage);
            }

            var client = await _clientFactory.CreateAsync(provider, cancellationToken);
            entry = entry with { Status = AuthorOpinionRunStatus.WaitingForModel };
            Report(request, AuthorOpinionGenerationStage.SendToModel, entry.Status, "Waiting for the model", $"{provider.Name} · {model}");
            var response = await client.CompleteAsync(prompt.ModelRequest, cancellationToken);
            if (!response.IsSuccess)
            {
                // A failed response is saved with the provider's own error code and message when
                // it gives them, otherwise with model_failed and a fixed message.
                return await FailAsync(request, entry, messages, response.Error?.Code ?? "model_failed",
                    response.Error?.Message ?? "The model returned no answer.");
            }

            var modelMetadata = ReviewOrchestrator.ModelMetadata(provider, model, response);

            entry = entry with { Status = AuthorOpinionRunStatus.ParsingResponse };
            Report(request, AuthorOpinionGenerationStage.ParseResponse, entry.Status, "Parsing the opinion", ReviewDisplayFormat.LatencyLabel(response.Duration));
            var parsed = _parser.Parse(response, context, options, modelMetadata, prompt.Metadata);
            messages.AddRange(parsed.Messages);
            if (!parsed.IsSuccess || parsed.Opinion is null)
            {
                return await FailAsync(request, entry, messages, "parse_failed",
                    parsed.ErrorMessage ?? "The model's answer could not be read as an author opinion.");
            }

            // The parser leaves OpinionId empty and CodeMayHaveLeftMachine false; both are taken
            // from the entry here, so the rendered pack shows the run's real id and
            // external-provider flag.
            var opinion = parsed.Opinion with { OpinionId = entry.OpinionId, CodeMayHaveLeftMachine = entry.CodeMayHaveLeftMachine };
            var recommendations = opinion.Recommendations;
            // Recommendations are counted by priority, so priorities Blocking, Optional and
            // Optional give counts (1, 0, 2); readiness is copied for the history list.
            entry = entry with
            {
                Readiness = opinion.Readiness,
                RecommendationCounts = new AuthorOpinionRecommendationCounts(
                    recommendations.Count(item => item.Priority == AuthorOpinionRecommendationPriority.BlockingConcern),
                    recommendations.Count(item => item.Priority == AuthorOpinionRecommendationPriority.StrongRecommendation),
                    recommendations.Count(item => item.Priority == AuthorOpinionRecommendationPriority.OptionalPolish)),
                Status = AuthorOpinionRunStatus.RenderingMarkdown
            };
            Report(request, AuthorOpinionGenerationStage.GenerateMarkdown, entry.Status, "Generating the Markdown opinion pack", $"{recommendations.Count} recommendation(s)");
            var markdown = _renderer.Render(opinion, context);

            entry = entry with { Status = AuthorOpinionRunStatus.WritingOutput };
            Report(request, AuthorOpinionGenerationStage.WriteOutput, entry.Status, "Writing the opinion pack", null);
            // The writer picks a file name that does not overwrite an earlier pack for the same
            // pull request.
            var outputFile = await _outputWriter.WriteAsync(markdown, context, opinion, cancellationToken);

            var completedAt = DateTimeOffset.UtcNow;
            // Duration is measured from the entry's StartedAt, so a run started at 10:00:00 and
            // completed at 10:00:42 records 42 seconds.
            entry = entry with
            {
                Status = AuthorOpinionRunStatus.Completed,
                CompletedAt = completedAt,
                Duration = completedAt - entry.StartedAt,
                OutputFilePath = outputFile.FilePath,
                RecordedAt = completedAt
            };
            // CancellationToken.None means that, once the pack file exists, the history save is
            // not abandoned because the caller cancelled.
            await _history.SaveAsync(entry, CancellationToken.None);
            Report(request, AuthorOpinionGenerationStage.Completed, entry.Status, "Author opinion ready", outputFile.FileName);
            // OutputPath is set only on the returned opinion, because the Markdown was rendered
            // before the file path existed.
            return new AuthorOpinionGenerationResult(true, entry, opinion with { OutputPath = outputFile.FilePath }, outputFile, messages, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's own token is treated as Cancelled; an
            // OperationCanceledException from another source falls to the general handler below
            // and is saved as Failed.
            return await FailAsync(request, entry, messages, "cancelled", "Author opinion generation was cancelled.", AuthorOpinionRunStatus.Cancelled);
        }
        catch (Exception exception)
        {
            // Unexpected exceptions are logged with the pull request id and saved as Failed, with
            // the exception message as the error text.
            _logger.LogWarning(exception, "Author opinion generation failed for PR {PullRequestId}.", pullRequest.PullRequestId);
            return await FailAsync(request, entry, messages, "author_opinion_failed", exception.Message);
        }
    }

    private async Task<AuthorOpinionGenerationResult> FailAsync(
        AuthorOpinionGenerationRequest request,
        AuthorOpinionHistoryEntry entry,
        List<AuthorOpinionGenerationMessage> messages,
        string errorCode,
        string errorMessage,
        AuthorOpinionRunStatus status = AuthorOpinionRunStatus.Failed)
    {
        // Stamps the entry with the error, the end time and the duration since StartedAt, so a run
        // started at 10:00:00 that fails at 10:00:05 records 5 seconds.
        var completedAt = DateTimeOffset.UtcNow;
        entry = entry with
        {
            Status = status,
            CompletedAt = completedAt,
            Duration = completedAt - entry.StartedAt,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            RecordedAt = completedAt
        };
        // The error joins the messages list after any warnings collected so far, so the caller
        // sees both.
        messages.Add(new AuthorOpinionGenerationMessage(errorCode, "Error", errorMessage, null));
        // The save is best-effort and uses CancellationToken.None, so a cancelled run is still
        // recorded; a storage failure is logged and swallowed so the caller still gets the
        // original error.
        try
        {
            await _history.SaveAsync(entry, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The failed author opinion {OpinionId} could not be saved in the history.", entry.OpinionId);
        }

        // The Cancelled status maps to the Cancelled stage and label, and every other status maps
        // to Failed; the error message is the progress detail.
        Report(request, status == AuthorOpinionRunStatus.Cancelled ? AuthorOpinionGenerationStage.Cancelled : AuthorOpinionGenerationStage.Failed, status,
            status == AuthorOpinionRunStatus.Cancelled ? "Cancelled" : "Author opinion generation failed", errorMessage);
        // The failure result carries the stamped entry and the messages but no opinion and no
        // output file.
        return new AuthorOpinionGenerationResult(false, entry, null, null, messages, errorMessage);
    }

    /// <summary>
    /// Progress is optional: with no sink on the request, reporting does nothing, and each report
    /// is timestamped when it is made.
    /// </summary>
    private static void Report(
        AuthorOpinionGenerationRequest request,
        AuthorOpinionGenerationStage stage,
        AuthorOpinionRunStatus status,
        string message,
        string? detail)
        => request.Progress?.Report(new AuthorOpinionGenerationProgress(stage, status, message, detail, DateTimeOffset.UtcNow));
}
