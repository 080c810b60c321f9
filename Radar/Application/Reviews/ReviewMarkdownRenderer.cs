/*
 * Builds the review pack as one Markdown string. A header comes first, then the fixed sections in
 * a set order, then the excluded-file list. Model Limitations follows only when there are any, and
 * the metadata section only when requested. Findings and existing issues share one block writer,
 * and findings and questions share the evidence writer. Empty lists get a placeholder line so each
 * fixed section still has a body.
 */
using System.Globalization;
using System.Text;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using static Radar.Application.Reviews.ReviewMarkdownText;

namespace Radar.Application.Reviews;

/// <summary>
/// Writes the review pack. Section names and the "- Severity:" style lines are the ones the review
/// preview reads back (Summary, Risk Level, Suggested Review Focus, Findings, Existing Issues,
/// Questions for the Author, File-by-File Notes, Excluded Files, Prompt / Model Metadata).
/// </summary>
public sealed class ReviewMarkdownRenderer : IReviewMarkdownRenderer
{
    public string Render(ReviewResult result, PullRequestReviewContext context, ReviewRun run, bool includePromptMetadata)
    {
        var md = new StringBuilder();
        AppendHeader(md, "Review pack", context.Details, context.Details.AuthorDisplayName);
        // The start time is formatted with the invariant culture so digits and separators do not
        // follow the machine's locale.
        md.AppendLine($"- Generated: {run.StartedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC with {run.ProviderName} ({run.Model})");
        md.AppendLine();

        md.AppendLine("## Summary");
        md.AppendLine();
        // Block escapes heading marks at line starts in the model's text, so only the renderer's
        // own lines open new sections.
        md.AppendLine(Block(result.Summary.Overview, "No summary was returned."));
        if (!string.IsNullOrWhiteSpace(result.Summary.ChangeIntent))
        {
            md.AppendLine();
            md.AppendLine($"Change intent: {result.Summary.ChangeIntent.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(result.Summary.ReviewerRecommendation))
        {
            md.AppendLine();
            md.AppendLine($"Reviewer recommendation: {result.Summary.ReviewerRecommendation.Trim()}");
        }

        md.AppendLine();
        md.AppendLine("## Risk Level");
        md.AppendLine();
        // The risk level is written as its enum name.
        md.AppendLine(result.RiskLevel.ToString());
        md.AppendLine();

        md.AppendLine("## Suggested Review Focus");
        md.AppendLine();
        AppendList(md, result.SuggestedReviewFocus);

        md.AppendLine("## Findings");
        md.AppendLine();
        AppendFindings(md, result.Findings);

        md.AppendLine("## Existing Issues");
        md.AppendLine();
        AppendFindings(md, result.ExistingIssues);

        md.AppendLine("## Questions for the Author");
        md.AppendLine();
        // An empty list writes "None." and the loop below adds nothing. Otherwise each question
        // gets its own "###" block.
        if (result.Questions.Count == 0)
        {
            md.AppendLine("None.");
            md.AppendLine();
        }

        foreach (var question in result.Questions)
        {
            // A question without a file path is headed "General" and its File line reads
            // "general". With a path, Location gets no hunk, so the line number is shown when
            // present.
            md.AppendLine($"### {question.Id}: {(string.IsNullOrWhiteSpace(question.FilePath) ? "General" : question.FilePath)}");
            md.AppendLine($"- File: {(string.IsNullOrWhiteSpace(question.FilePath) ? "general" : Location(question.FilePath, question.LineNumber, null))}");
            md.AppendLine($"- Evidence: {EvidenceLabel(question.Evidence)}");
            md.AppendLine();
            md.AppendLine("Question:");
            md.AppendLine($"> {Inline(question.Question)}");
            md.AppendLine();
            if (!string.IsNullOrWhiteSpace(question.Reason))
            {
                md.AppendLine(Inline(question.Reason));
                md.AppendLine();
            }

            AppendEvidence(md, question.Evidence);
        }

        md.AppendLine("## File-by-File Notes");
        md.AppendLine();
        if (result.FileNotes.Count == 0)
        {
            md.AppendLine("None.");
            md.AppendLine();
        }

        foreach (var note in result.FileNotes)
        {
            md.AppendLine($"### {note.FilePath}");
            md.AppendLine();
            md.AppendLine(Block(note.Summary, "No summary supplied."));
            foreach (var item in note.Notes)
            {
                md.AppendLine($"- {Inline(item)}");
            }

            // The exclusion reason is written only for files left out of the prompt that have a
            // non-blank reason.
            if (!note.WasIncludedInPrompt && !string.IsNullOrWhiteSpace(note.ExclusionReason))
            {
                md.AppendLine($"- Not reviewed in detail: {note.ExclusionReason}");
            }

            md.AppendLine();
        }

        AppendExcludedFiles(md, context.ExcludedFiles);

        // Unlike the fixed sections, this one is omitted entirely when empty.
        if (result.ModelLimitations.Count > 0)
        {
            md.AppendLine("## Model Limitations");
            md.AppendLine();
            AppendList(md, result.ModelLimitations);
        }

        // Most lines come from the result's model and prompt metadata. The run id, profile, depth,
        // mode and the left-machine flag come from the run itself.
        if (includePromptMetadata)
        {
            var model = result.ModelMetadata;
            var prompt = result.PromptMetadata;
            md.AppendLine("## Prompt / Model Metadata");
            md.AppendLine();
            md.AppendLine($"- Review run: {run.Id}");
            md.AppendLine($"- Provider: {model.ProviderName} ({model.ProviderType})");
            md.AppendLine($"- Model: {model.Model}");
            md.AppendLine($"- Profile: {run.ReviewProfileId} · depth {run.Depth} · {run.ExecutionMode}");
            md.AppendLine($"- Tokens: prompt {Count(model.PromptTokens)}, completion {Count(model.CompletionTokens)}, total {Count(model.TotalTokens)}");
            md.AppendLine($"- Model time: {ReviewDisplayFormat.LatencyLabel(model.Duration)}");
            md.AppendLine($"- Prompt builder: {prompt.PromptBuilderVersion}");
            md.AppendLine($"- Files: {prompt.IncludedFileCount} included, {prompt.ExcludedFileCount} excluded, {prompt.TotalIncludedCharacters} characters");
            // A truncated file plus a truncated total context gives "some files, total context";
            // neither gives "no files".
            md.AppendLine($"- Truncated: {(prompt.WasAnyFileTruncated ? "some files" : "no files")}{(prompt.WasTotalContextTruncated ? ", total context" : string.Empty)}");
            md.AppendLine($"- Parse: {result.ParseOutcome}");
            md.AppendLine($"- Code may have left this machine: {(run.CodeMayHaveLeftMachine ? "yes" : "no")}");
            AppendContextWarnings(md, prompt.ContextWarnings);

            md.AppendLine();
        }

        return md.ToString();
    }

    private static void AppendFindings(StringBuilder md, IReadOnlyList<ReviewFinding> findings)
    {
        // Findings and existing issues both print "None found." when empty.
        if (findings.Count == 0)
        {
            md.AppendLine("None found.");
            md.AppendLine();
            return;
        }

        foreach (var finding in findings)
        {
            md.AppendLine($"### {finding.Id}: {finding.Category}");
            md.AppendLine($"- Severity: {finding.Severity}");
            md.AppendLine($"- Confidence: {finding.Confidence}");
            md.AppendLine($"- Location: {Location(finding.FilePath, finding.LineNumber, finding.HunkReference)}");
            md.AppendLine($"- Evidence: {EvidenceLabel(finding.Evidence)}");
            if (finding.Verification is { } verification)
            {
                // The dash and reason are added only when the cross-check carries a non-blank
                // reason.
                md.AppendLine($"- Cross-check: {verification.Verdict}{(string.IsNullOrWhiteSpace(verification.Reason) ? string.Empty : " — " + Inline(verification.Reason))}");
            }

            if (finding.IsSpeculative)
            {
                md.AppendLine("- Speculative: yes");
            }

            md.AppendLine();
            md.AppendLine(Block(finding.Explanation, "No explanation supplied."));
            md.AppendLine();
            if (!string.IsNullOrWhiteSpace(finding.SuggestedComment))
            {
                md.AppendLine("Suggested comment:");
                // Trimming drops leading and trailing blank lines. Each remaining line gets its
                // own "> " prefix so a multi-line comment stays one blockquote.
                foreach (var line in finding.SuggestedComment.Trim().Replace("\r\n", "\n").Split('\n'))
                {
                    md.AppendLine($"> {line}");
                }

                md.AppendLine();
            }

            AppendEvidence(md, finding.Evidence);
        }
    }

    private static void AppendEvidence(StringBuilder md, ReviewFindingEvidence? evidence)
    {
        // Missing evidence writes nothing here; the Evidence line above already reads "Evidence
        // not attached".
        if (evidence is null)
        {
            return;
        }

        if (evidence.Snippets.Count > 0)
        {
            md.AppendLine($"Context from PR: {evidence.ContextSummary}");
            foreach (var snippet in evidence.Snippets)
            {
                // Unified diff snippets are fenced as diff. Others use their own language, or no
                // tag when it is null.
                AppendFenced(md, snippet.Content, snippet.Kind == ReviewEvidenceSnippetKind.UnifiedDiff ? "diff" : snippet.Language ?? string.Empty);
            }

            md.AppendLine();
        }

        if (evidence.Limitations.Count > 0)
        {
            // All limitations are joined with single spaces into one line.
            md.AppendLine($"Context limitations: {string.Join(" ", evidence.Limitations)}");
            md.AppendLine();
        }
    }

    private static string EvidenceLabel(ReviewFindingEvidence? evidence)
        => evidence is null ? "Evidence not attached" : $"{Words(evidence.Availability)}, {evidence.EvidenceConfidence} confidence";

    private static string Location(string? filePath, int? line, string? hunk)
        => string.IsNullOrWhiteSpace(filePath)
            ? "Location not specified"
            : !string.IsNullOrWhiteSpace(hunk) ? $"`{filePath}` {hunk}" : line is { } number ? $"`{filePath}` line {number}" : $"`{filePath}`";

    /// <summary>
    /// Trims and normalizes \r\n, then escapes a '#' at the start of every line. The prepended "\n"
    /// lets the first line be escaped too, and [1..] drops it again. "# Title\nok" becomes "\#
    /// Title\nok".
    /// </summary>
    private static string Block(string? text, string fallback)
        => string.IsNullOrWhiteSpace(text) ? fallback : ("\n" + text.Trim().Replace("\r\n", "\n")).Replace("\n#", "\n\\#")[1..];
}
