/*
 * Turns a parsed author opinion and its review context into one Markdown document by appending
 * fixed sections, in order, to a single StringBuilder. It uses the shared ReviewMarkdownText
 * helpers for the header, lists, inline text, fenced blocks, excluded files and context warnings.
 * Inside each recommendation, a part the model left blank is left out. The top-level sections are
 * written every time, even when their lists are empty. The returned string is what the output
 * writer saves as the opinion pack.
 */
using System.Globalization;
using System.Text;
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.PullRequests;
using static Radar.Application.Reviews.ReviewMarkdownText;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Writes the author-opinion pack: Readiness, Summary, Recommendations (with evidence, example and
/// validation), Questions to Answer, Suggested Validation, Limitations, Excluded Files and the
/// prompt / model metadata.
/// </summary>
public sealed class AuthorOpinionMarkdownRenderer : IAuthorOpinionMarkdownRenderer
{
    public string Render(AuthorOpinionPack opinion, PullRequestReviewContext context)
    {
        var md = new StringBuilder();
        AppendHeader(md, "Author opinion", context.Details, opinion.PullRequestAuthor);
        // The invariant culture keeps the timestamp in the same yyyy-MM-dd HH:mm form whatever the
        // machine's locale, and the "UTC" label relies on GeneratedAtUtc being a UTC value.
        md.AppendLine($"- Generated: {opinion.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC with {opinion.ProviderId} ({opinion.ModelName})");
        md.AppendLine($"- Focus: {Words(opinion.Focus)} · depth {opinion.Depth}");
        md.AppendLine();

        md.AppendLine("## Readiness");
        md.AppendLine();
        md.AppendLine(Words(opinion.Readiness));
        md.AppendLine();

        md.AppendLine("## Summary");
        md.AppendLine();
        AppendList(md, opinion.Summary);

        md.AppendLine("## Recommendations");
        md.AppendLine();
        // An empty list still gets its heading plus "None." so the section is not left bare, and
        // the loop below then writes nothing.
        if (opinion.Recommendations.Count == 0)
        {
            md.AppendLine("None.");
            md.AppendLine();
        }

        foreach (var recommendation in opinion.Recommendations)
        {
            md.AppendLine($"### {recommendation.RecommendationId}: {Inline(recommendation.Title)}");
            md.AppendLine($"- Priority: {Words(recommendation.Priority)}");
            md.AppendLine($"- Kind: {recommendation.Kind}");
            md.AppendLine($"- Confidence: {recommendation.Confidence}");
            // Each path is wrapped in backticks and the paths are joined with commas, so two files
            // give `a.cs`, `b.cs`; an empty list prints "none named" instead of a blank.
            md.AppendLine($"- Affected files: {(recommendation.AffectedFiles.Count == 0 ? "none named" : string.Join(", ", recommendation.AffectedFiles.Select(file => $"`{file}`")))}");
            md.AppendLine();
            if (!string.IsNullOrWhiteSpace(recommendation.WhyThisMatters))
            {
                md.AppendLine($"Why this matters: {Inline(recommendation.WhyThisMatters)}");
                md.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(recommendation.RecommendedChange))
            {
                md.AppendLine($"Recommended change: {Inline(recommendation.RecommendedChange)}");
                md.AppendLine();
            }

            if (recommendation.EvidenceRefs.Count > 0)
            {
                md.AppendLine("Evidence:");
                foreach (var evidence in recommendation.EvidenceRefs)
                {
                    // The backticked file path and the inline line-or-hunk text are joined with a
                    // space, and parts that come out blank are dropped; if neither part is left,
                    // the " · " separator below is left out too.
                    var where = string.Join(" ", new[] { string.IsNullOrWhiteSpace(evidence.FilePath) ? null : $"`{evidence.FilePath}`", Inline(evidence.LineOrHunk) }
                        .Where(part => !string.IsNullOrWhiteSpace(part)));
                    md.AppendLine($"- {evidence.Source}{(where.Length == 0 ? string.Empty : " · " + where)}: {Inline(evidence.Summary)}");
                }

                md.AppendLine();
            }

            var example = recommendation.Example;
            // An example with blank content is skipped entirely, which covers the empty Other
            // example the parser supplies when the model gave none.
            if (!string.IsNullOrWhiteSpace(example.Content))
            {
                md.AppendLine($"Example ({Words(example.Type)}{(example.IsIllustrative ? ", illustrative" : string.Empty)}):");
                AppendFenced(md, example.Content, example.Language);
                md.AppendLine();
            }

            if (recommendation.SuggestedValidation.Count > 0)
            {
                md.AppendLine("Validate with:");
                AppendList(md, recommendation.SuggestedValidation);
            }

            // Each warning becomes its own blockquote, and the blank line after it keeps
            // consecutive warnings from merging into one quote.
            foreach (var warning in recommendation.Warnings)
            {
                md.AppendLine($"> Warning: {Inline(warning)}");
                md.AppendLine();
            }
        }

        md.AppendLine("## Questions to Answer");
        md.AppendLine();
        AppendList(md, opinion.QuestionsToAnswer);

        md.AppendLine("## Suggested Validation");
        md.AppendLine();
        AppendList(md, opinion.SuggestedValidation);

        md.AppendLine("## Limitations");
        md.AppendLine();
        AppendList(md, opinion.Limitations);

        AppendExcludedFiles(md, context.ExcludedFiles);

        var model = opinion.ModelMetadata;
        var prompt = opinion.PromptMetadata;
        md.AppendLine("## Prompt / Model Metadata");
        md.AppendLine();
        md.AppendLine($"- Author opinion: {opinion.OpinionId}");
        // The related review run line is written only when the opinion carries a non-blank run id.
        if (!string.IsNullOrWhiteSpace(opinion.ReviewRunId))
        {
            md.AppendLine($"- Related review run: {opinion.ReviewRunId}");
        }

        md.AppendLine($"- Provider: {model.ProviderName} ({model.ProviderType})");
        md.AppendLine($"- Model: {model.Model}");
        md.AppendLine($"- Tokens: prompt {Count(model.PromptTokens)}, completion {Count(model.CompletionTokens)}, total {Count(model.TotalTokens)}");
        md.AppendLine($"- Model time: {ReviewDisplayFormat.LatencyLabel(model.Duration)}");
        md.AppendLine($"- Prompt builder: {prompt.PromptBuilderVersion}");
        md.AppendLine($"- Files: {prompt.IncludedFileCount} included, {prompt.ExcludedFileCount} excluded, {prompt.TotalIncludedCharacters} characters");
        // Two flags combine into one line: with WasAnyFileTruncated false and
        // WasTotalContextTruncated true, it reads "Truncated: no files, total context".
        md.AppendLine($"- Truncated: {(prompt.WasAnyFileTruncated ? "some files" : "no files")}{(prompt.WasTotalContextTruncated ? ", total context" : string.Empty)}");
        // The parser always sets this flag to false; the workflow copies the provider's value onto
        // the opinion before rendering, so this line reflects the provider actually used.
        md.AppendLine($"- Code may have left this machine: {(opinion.CodeMayHaveLeftMachine ? "yes" : "no")}");
        AppendContextWarnings(md, prompt.ContextWarnings);

        md.AppendLine();
        return md.ToString();
    }
}
