/*
 * Builds the system and user messages for a single-pass review of one pull request, and records
 * what went into them. The system message holds the profile's name, description, focus areas and
 * rules, a fixed line-number rule, the answer-shape rule and a JSON template. The user message
 * holds the pull request facts, up to twenty commit lines, a diff block for each included file
 * and, when the option is set, the excluded files. ReviewPromptText and ReviewDiffText do the
 * shared formatting. The metadata copies counts and truncation flags from the collected context
 * rather than measuring the built messages.
 */
using System.Text;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Builds the single-pass review request: the profile's rules and the JSON shape in the system
/// message, the pull request and each included file as a unified diff in the user message.
/// </summary>
public sealed class ReviewPromptBuilder : IReviewPromptBuilder
{
    /// <summary>
    /// Written into the metadata as PromptBuilderVersion, so a saved result names the prompt layout
    /// it came from.
    /// </summary>
    public const string Version = "single-pass-v1";

    /// <summary>
    /// Appended verbatim after the answer-shape rule. Its property names (summary, riskLevel,
    /// suggestedReviewFocus, findings, existingIssues, questions, fileNotes, modelLimitations) are
    /// the ones ReviewResponseParser reads, so a rename here stops the parser from finding that
    /// field.
    /// </summary>
    private const string JsonShape =
        """
        {
          "summary": { "overview": "string", "changeIntent": "string", "reviewerRecommendation": "string" },
          "riskLevel": "Low | Medium | High | Critical",
          "suggestedReviewFocus": ["string"],
          "findings": [
            {
              "id": "F-1",
              "severity": "Critical | Major | Minor | Info",
              "confidence": "High | Medium | Low",
              "category": "Bug | Security | Performance | Maintainability | Tests | Architecture",
              "filePath": "path as in the +++ b/ header",
              "lineNumber": 0,
              "explanation": "string",
              "suggestedComment": "string",
              "isCopyReady": true,
              "isSpeculative": false
            }
          ],
          "existingIssues": [],
          "questions": [ { "id": "Q-1", "question": "string", "filePath": "string", "lineNumber": 0, "reason": "string" } ],
          "fileNotes": [ { "filePath": "string", "summary": "string", "notes": ["string"], "wasIncludedInPrompt": true, "exclusionReason": null } ],
          "modelLimitations": ["string"]
        }
        """;

    public ReviewPromptBuildResult Build(PullRequestReviewContext context, ReviewProfile profile, ReviewPromptOptions options)
    {
        var details = context.Details;
        var system = new StringBuilder();
        system.AppendLine("You are a careful senior code reviewer preparing a review pack for a human reviewer.");
        system.AppendLine($"Review profile: {profile.DisplayName}. {profile.Description}");
        system.AppendLine("Focus areas:");
        foreach (var area in profile.FocusAreas)
        {
            system.AppendLine($"- {area}");
        }

        system.AppendLine("Rules:");
        foreach (var rule in profile.PromptRules)
        {
            system.AppendLine($"- {rule}");
        }

        // This line is added after the profile's own rules, so it applies to every profile. The
        // parser keeps a lineNumber only when it is positive, so the template's 0 reads back as no
        // line.
        system.AppendLine("- Line numbers are new-file line numbers from the hunk headers of the unified diff.");
        system.AppendLine(ReviewPromptText.AnswerShapeRule(options.PreferJson));
        system.AppendLine(JsonShape);

        var user = new StringBuilder();
        ReviewPromptText.AppendPullRequest(user, details);

        if (context.Commits.Count > 0)
        {
            user.AppendLine("Commits:");
            // Only the first twenty commits, in the order the context holds them, are listed, and
            // nothing tells the model that more were left out: 25 commits give 20 lines.
            foreach (var commit in context.Commits.Take(20))
            {
                // FirstLine keeps only the commit comment's first line. TrimEnd removes the
                // trailing space when the comment is null or empty, which leaves just "- " and the
                // short id.
                user.AppendLine($"- {commit.ShortCommitId} {FirstLine(commit.Comment)}".TrimEnd());
            }
        }

        user.AppendLine();
        // The count covers every included file, including those that end up under "Files listed
        // without content".
        user.AppendLine($"Changed files ({context.IncludedFiles.Count} included):");
        user.AppendLine();
        var withoutContent = new List<FileChangeContext>();
        foreach (var file in context.IncludedFiles)
        {
            var block = ReviewDiffText.Format(file);
            // An empty diff block does not leave an empty section. The file moves to a list that
            // is written after all the diffs, with its change type and content mode.
            if (block.Length == 0)
            {
                withoutContent.Add(file);
                continue;
            }

            user.Append(block);
            user.AppendLine();
        }

        if (withoutContent.Count > 0)
        {
            user.AppendLine("Files listed without content:");
            foreach (var file in withoutContent)
            {
                user.AppendLine($"- {file.Path} ({file.ChangeType}, {file.ContentMode})");
            }

            user.AppendLine();
        }

        // Without this option the model is never told that excluded files exist, even though the
        // metadata still counts them.
        if (options.IncludeExcludedFilesSummary && context.ExcludedFiles.Count > 0)
        {
            ReviewPromptText.AppendExcludedFiles(user, "Files excluded from this review (not shown):", context.ExcludedFiles);
        }

        // The workflow name "review" and the reviewProfileId key let a stored request be traced
        // back to this builder and profile.
        var request = ReviewPromptText.ModelRequest(options.ProviderName, options.Model, options.MaxOutputTokens, options.Temperature, options.PreferJson,
            system, user, "review", details, "reviewProfileId", profile.Id);

        // TotalIncludedCharacters and the truncation flags come from context.Metrics, so the
        // rules, template and headers added here are not counted in them.
        var metadata = new ReviewPromptMetadata(
            PromptBuilderVersion: Version,
            IncludedFileCount: context.IncludedFiles.Count,
            ExcludedFileCount: context.ExcludedFiles.Count,
            TotalIncludedCharacters: context.Metrics.TotalIncludedCharacters,
            WasAnyFileTruncated: context.Metrics.WasAnyFileTruncated,
            WasTotalContextTruncated: context.Metrics.WasTotalContextTruncated,
            ContextCollectedAt: context.CollectedAt,
            ContextWarnings: context.Warnings.Select(warning => warning.Message).ToArray());

        // Build has no failure path: it always returns a successful result with an empty list and
        // an empty message.
        return new ReviewPromptBuildResult(true, request, metadata, [], string.Empty);
    }

    /// <summary>
    /// Split with a limit of 2 stops at the first newline. Trim then drops a leftover '\r', so "Fix
    /// bug\r\nmore" gives "Fix bug", and null gives "".
    /// </summary>
    private static string FirstLine(string? text)
        => (text ?? string.Empty).Split('\n', 2)[0].Trim();
}
