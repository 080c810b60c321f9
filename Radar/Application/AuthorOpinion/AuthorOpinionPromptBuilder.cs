/*
 * Assembles the model request for an author opinion from the review context and the generation
 * options. The system message holds the author-facing rules, the focus, the depth and the required
 * JSON shape. The user message holds the pull request, each included file's diff and, when asked
 * for, the excluded files. Shared ReviewPromptText helpers turn both messages into the request,
 * tagged with the authorOpinion workflow and the focus. It also records prompt metadata (builder
 * version, file counts, truncation and warnings) that the renderer later prints in the pack. The
 * build always reports success with no messages.
 */
using System.Text;
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.PullRequests;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Builds the author-opinion request: the author-facing rules, the focus and the opinion JSON shape
/// in the system message, the pull request and each included file as a unified diff in the user
/// message. The request metadata names the workflow and the pull request for the model client.
/// </summary>
public sealed class AuthorOpinionPromptBuilder : IAuthorOpinionPromptBuilder
{
    /// <summary>
    /// Recorded as PromptBuilderVersion in the metadata and printed in the pack, so a saved pack
    /// shows which prompt text produced it.
    /// </summary>
    public const string Version = "author-opinion-v1";

    /// <summary>
    /// The response parser reads these same property names, so renaming one here needs the same
    /// change there; values outside the parser's enums fall back with a warning rather than failing
    /// the parse.
    /// </summary>
    private const string JsonShape =
        """
        {
          "readiness": "LooksReadyForHumanReview | WorthRevisingBeforeReview | NeedsAttentionBeforeReview | InsufficientContext",
          "summary": ["string"],
          "recommendations": [
            {
              "id": "R-1",
              "priority": "BlockingConcern | StrongRecommendation | OptionalPolish",
              "kind": "Correctness | Security | Tests | Documentation | Maintainability | Performance | Rollout | Ux | Configuration | Other",
              "title": "string",
              "affectedFiles": ["path as in the +++ b/ header"],
              "whyThisMatters": "string",
              "evidence": [ { "source": "Diff | PR metadata", "filePath": "string", "lineOrHunk": "string", "summary": "string" } ],
              "recommendedChange": "string",
              "example": { "type": "CodeSnippet | BeforeAfter | TestExample | DocumentationExample | RolloutNote | LoggingExample | Other", "language": "string", "content": "string", "isIllustrative": true },
              "suggestedValidation": ["string"],
              "confidence": "High | Medium | Low",
              "warnings": ["string"]
            }
          ],
          "questionsToAnswer": ["string"],
          "suggestedValidation": ["string"],
          "limitations": ["string"]
        }
        """;

    public AuthorOpinionPromptBuildResult Build(PullRequestReviewContext context, AuthorOpinionGenerationOptions options)
    {
        var details = context.Details;
        var system = new StringBuilder();
        system.AppendLine("You are a senior engineer giving the author of a pull request an author opinion before they ask for human review.");
        system.AppendLine("Speak to the author: say whether the change looks ready for a reviewer and what is worth changing first.");
        system.AppendLine($"Focus: {FocusRule(options.Focus)}");
        system.AppendLine($"Depth: {options.Depth}.");
        system.AppendLine("Rules:");
        system.AppendLine("- Base every recommendation on the supplied diff or metadata and name it in evidence.");
        system.AppendLine("- Line numbers are new-file line numbers from the hunk headers of the unified diff.");
        system.AppendLine("- Mark examples that only illustrate the change with isIllustrative: true.");
        system.AppendLine("- Say in limitations what you could not see; do not invent files.");
        // Whether the answer must be pure JSON follows PreferJson, while the JSON shape below is
        // appended either way.
        system.AppendLine(ReviewPromptText.AnswerShapeRule(options.PreferJson));
        system.AppendLine(JsonShape);

        var user = new StringBuilder();
        ReviewPromptText.AppendPullRequest(user, details);

        user.AppendLine();
        user.AppendLine($"Changed files ({context.IncludedFiles.Count} included):");
        user.AppendLine();
        foreach (var file in context.IncludedFiles)
        {
            var block = ReviewDiffText.Format(file);
            // A file whose diff formats to an empty block is still listed by path, change type and
            // content mode, so the model knows it changed even without its content.
            user.Append(block.Length == 0 ? $"- {file.Path} ({file.ChangeType}, {file.ContentMode})\n" : block);
            user.AppendLine();
        }

        // The workflow always sets IncludeExcludedFilesSummary, so in practice this list is left
        // out only when nothing was excluded.
        if (options.IncludeExcludedFilesSummary && context.ExcludedFiles.Count > 0)
        {
            ReviewPromptText.AppendExcludedFiles(user, "Files left out of this author opinion (not shown):", context.ExcludedFiles);
        }

        // The workflow name and the focus key/value pair travel with the request as metadata for
        // the model client, beside the provider's token limit, temperature and JSON preference.
        var request = ReviewPromptText.ModelRequest(options.ProviderName, options.Model, options.MaxOutputTokens, options.Temperature, options.PreferJson,
            system, user, "authorOpinion", details, "focus", options.Focus.ToString());

        // Counts and truncation flags are copied from the context as it was collected, not
        // measured from the prompt text built above.
        var metadata = new AuthorOpinionPromptMetadata(
            PromptBuilderVersion: Version,
            Focus: options.Focus,
            Depth: options.Depth,
            IncludedFileCount: context.IncludedFiles.Count,
            ExcludedFileCount: context.ExcludedFiles.Count,
            TotalIncludedCharacters: context.Metrics.TotalIncludedCharacters,
            WasAnyFileTruncated: context.Metrics.WasAnyFileTruncated,
            WasTotalContextTruncated: context.Metrics.WasTotalContextTruncated,
            ContextCollectedAt: context.CollectedAt,
            ContextWarnings: context.Warnings.Select(warning => warning.Message).ToArray());

        return new AuthorOpinionPromptBuildResult(true, request, metadata, [], null);
    }

    /// <summary>
    /// Any focus value without its own arm gets the balanced rule.
    /// </summary>
    private static string FocusRule(AuthorOpinionFocus focus) => focus switch
    {
        AuthorOpinionFocus.RiskFirst => "risk first: put correctness, security and data-loss risks ahead of everything else.",
        AuthorOpinionFocus.AuthorPolish => "author polish: readability, naming, tests and the PR description that make the review easy.",
        AuthorOpinionFocus.ReleaseReadiness => "release readiness: rollout, configuration, migrations, monitoring and rollback.",
        _ => "balanced: weigh risks, tests and polish by how much they matter to the reviewer."
    };
}
