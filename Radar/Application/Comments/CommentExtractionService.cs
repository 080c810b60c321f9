/*
 * Reads a saved review from the history and turns its structured findings and questions into
 * comment drafts, each carrying safety metadata and validation messages. ExtractAsync looks up the
 * entry and stops early when the entry is missing or its result fell back to unstructured text.
 * Otherwise it builds the finding drafts first, then the question drafts. For each draft, Safety
 * works out the coverage, truncation, exclusion, secret and line-reference facts and appends
 * matching warnings to that draft's message list. LooksLikeSecret is also used by the posting
 * planner to check edited text again.
 */
using System.Text.RegularExpressions;
using Radar.Application.Reviews;
using Radar.Domain.Comments;
using Radar.Domain.Reviews;

namespace Radar.Application.Comments;

/// <summary>
/// Turns the structured result of a saved review into comment drafts: one per finding and one per
/// question, each with the safety facts a reviewer should weigh before copying or posting it.
/// </summary>
public sealed partial class CommentExtractionService : ICommentExtractionService
{
    private readonly IReviewHistoryStore _historyStore;

    public CommentExtractionService(IReviewHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public async Task<CommentExtractionResult> ExtractAsync(string reviewRunId, CancellationToken cancellationToken)
    {
        // A missing entry is the only case that returns success false; the result then holds one
        // error message and no drafts.
        var entry = await ReviewRunLookup.FindAsync(_historyStore, reviewRunId, cancellationToken);
        if (entry is null)
        {
            return new CommentExtractionResult(false, reviewRunId, null, [], [], [Message("REVIEW-NOT-FOUND", "Error", "This review is not in the history, so no comment drafts are available.")], "Review not found.");
        }

        var result = entry.StructuredReviewResult;
        // A fallback parse still counts as success and keeps the entry, but yields no drafts; the
        // warning points the user to the Markdown pack.
        if (result is null || result.ParseOutcome == ReviewParseOutcome.Fallback)
        {
            return new CommentExtractionResult(true, reviewRunId, entry, [], [], [Message("NO-STRUCTURED-RESULT", "Warning", "The model's answer could not be read into structured findings, so no comment drafts were made; copy from the Markdown pack instead.")], null);
        }

        var drafts = new List<CommentDraft>();
        foreach (var (finding, index) in result.Findings.Select((finding, index) => (finding, index)))
        {
            // A blank id falls back to the one-based position, so the first finding without an id
            // becomes F1, and in run r1 its draft id is r1-finding-F1. Ids given by the model are
            // trimmed.
            var id = string.IsNullOrWhiteSpace(finding.Id) ? $"F{index + 1}" : finding.Id.Trim();
            // The suggested comment is preferred; when it is blank, the explanation becomes the
            // body.
            var body = (string.IsNullOrWhiteSpace(finding.SuggestedComment) ? finding.Explanation : finding.SuggestedComment).Trim();
            var messages = new List<CommentDraftValidationMessage>();
            if (finding.IsSpeculative) messages.Add(Message("SPECULATIVE", "Warning", "The model marked this finding as speculative"));
            if (finding.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase)) messages.Add(Message("LOW-CONFIDENCE", "Warning", "The model has low confidence in this finding"));
            if (finding.Verification?.Verdict == ReviewFindingVerificationVerdict.Refuted) messages.Add(Message("REFUTED", "Warning", "A cross-check ruled this finding out"));
            // Safety appends its own warnings after the three above, so a draft's messages list
            // the model's doubts first.
            var safety = Safety(entry, finding.FilePath, finding.LineNumber, finding.Evidence, body, messages);
            // The first readiness flag needs copy-ready and a non-empty body. The later flag also
            // needs the finding to be neither speculative nor refuted, so a refuted finding can
            // still be copy-ready.
            drafts.Add(new CommentDraft(
                $"{entry.Run.Id}-finding-{id}",
                entry.Run.Id,
                CommentDraftKind.Finding,
                CommentDraftSource.StructuredReviewResult,
                id,
                string.Empty,
                finding.FilePath ?? string.Empty,
                finding.LineNumber,
                finding.HunkReference ?? string.Empty,
                finding.Severity,
                finding.Confidence,
                finding.Category,
                $"{id}: {finding.Category}",
                body,
                finding.SuggestedComment,
                finding.IsCopyReady && body.Length > 0,
                finding.IsSpeculative,
                finding.IsCopyReady && !finding.IsSpeculative && finding.Verification?.Verdict != ReviewFindingVerificationVerdict.Refuted,
                safety,
                messages,
                finding.Evidence));
        }

        foreach (var (question, index) in result.Questions.Select((question, index) => (question, index)))
        {
            // Questions number from Q1 on their own count, independent of how many findings came
            // before.
            var id = string.IsNullOrWhiteSpace(question.Id) ? $"Q{index + 1}" : question.Id.Trim();
            var body = question.Question.Trim();
            var messages = new List<CommentDraftValidationMessage>();
            var safety = Safety(entry, question.FilePath, question.LineNumber, question.Evidence, body, messages);
            // Questions get fixed Info severity, Medium confidence and the Question category.
            // Their trimmed text serves as both the body and the suggested comment. They are never
            // speculative, so both flags are true whenever the text is non-empty.
            drafts.Add(new CommentDraft(
                $"{entry.Run.Id}-question-{id}",
                entry.Run.Id,
                CommentDraftKind.Question,
                CommentDraftSource.StructuredReviewResult,
                string.Empty,
                id,
                question.FilePath ?? string.Empty,
                question.LineNumber,
                string.Empty,
                "Info",
                "Medium",
                "Question",
                id,
                body,
                body,
                body.Length > 0,
                false,
                body.Length > 0,
                safety,
                messages,
                question.Evidence));
        }

        // NO-DRAFTS appears only when the review had neither findings nor questions.
        var listMessages = drafts.Count == 0
            ? [Message("NO-DRAFTS", "Info", "This review has no findings or questions to turn into comments.")]
            : new List<CommentDraftValidationMessage>();
        // Whole-context truncation is reported once for the list, and it also marks each draft's
        // safety metadata as truncated.
        if (entry.WasContextTruncated)
        {
            listMessages.Add(Message("CONTEXT-TRUNCATED", "Info", "The review context was truncated, so some drafts may miss surrounding code."));
        }

        return new CommentExtractionResult(true, reviewRunId, entry, drafts, [], listMessages, null);
    }

    /// <summary>True when the text holds something that looks like a credential, key or token.</summary>
    internal static bool LooksLikeSecret(string text) => !string.IsNullOrEmpty(text) && SecretPattern().IsMatch(text);

    /// <summary>
    /// Runs once per draft; it returns the metadata and also adds warnings to the caller's messages
    /// list.
    /// </summary>
    private static CommentDraftSafetyMetadata Safety(
        ReviewHistoryEntry entry,
        string? filePath,
        int? lineNumber,
        ReviewFindingEvidence? evidence,
        string body,
        List<CommentDraftValidationMessage> messages)
    {
        // The file note is found by case-insensitive path; a draft without a path gets no note.
        var note = string.IsNullOrWhiteSpace(filePath)
            ? null
            : entry.StructuredReviewResult?.FileNotes.FirstOrDefault(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        var coverage = evidence?.CoverageLevel;
        // Explicit evidence coverage wins. Only when coverage is absent does inclusion in the
        // prompt count as deep review. For example, no evidence plus a note with
        // WasIncludedInPrompt true gives deep.
        var deep = coverage == ReviewCoverageLevel.DeepReviewed || (coverage is null && note?.WasIncludedInPrompt == true);
        var summarisedOnly = coverage == ReviewCoverageLevel.Summarised || evidence?.Availability == ReviewEvidenceAvailability.FileSummaryOnly;
        var truncated = entry.WasContextTruncated || evidence?.WasSnippetTruncated == true;
        var unavailable = evidence?.Availability == ReviewEvidenceAvailability.Unavailable;
        // A file counts as excluded when its note says it was left out of the prompt or its
        // evidence coverage is Excluded; a missing note alone does not count.
        var excluded = note?.WasIncludedInPrompt == false || coverage == ReviewCoverageLevel.Excluded;
        var secret = LooksLikeSecret(body);
        // Only a line number that is present is judged: it is flagged when it is zero or negative,
        // or when there is no file path. A null line number raises nothing.
        var unsupportedLine = lineNumber is { } line && (line <= 0 || string.IsNullOrWhiteSpace(filePath));

        // Notes are full sentences stored on the metadata. Truncation and an unmapped line appear
        // only here, never as messages.
        var notes = new List<string>();
        if (summarisedOnly) notes.Add("The file was only summarised, not reviewed line by line.");
        if (truncated) notes.Add("Some context was truncated.");
        if (unavailable) notes.Add("No code excerpt could be attached.");
        if (excluded) notes.Add("The comment points at a file that was left out of the review.");
        if (secret) notes.Add("The text may contain a secret; edit it before copying or posting.");
        if (unsupportedLine) notes.Add("The line reference does not map to a file line.");

        // Messages leave off the final period, which the status line composer adds. SUMMARY-ONLY
        // is Info, so it is not counted as a thing to check.
        if (secret) messages.Add(Message("POTENTIAL-SECRET", "Warning", "The text may contain a secret; edit it before copying or posting"));
        if (excluded) messages.Add(Message("EXCLUDED-FILE", "Warning", "The comment points at a file that was left out of the review"));
        if (unavailable) messages.Add(Message("CONTEXT-UNAVAILABLE", "Warning", "No code excerpt could be attached; check the location in the code"));
        if (summarisedOnly) messages.Add(Message("SUMMARY-ONLY", "Info", "The file was only summarised, not reviewed line by line"));

        // The coverage text is the evidence level's name; if there is none, it is DeepReviewed
        // when deep came from the file note, and empty otherwise.
        return new CommentDraftSafetyMetadata(
            coverage?.ToString() ?? (deep ? ReviewCoverageLevel.DeepReviewed.ToString() : string.Empty),
            deep,
            summarisedOnly,
            truncated,
            unavailable,
            excluded,
            secret,
            unsupportedLine,
            notes);
    }

    private static CommentDraftValidationMessage Message(string code, string severity, string message) => new(code, severity, message);

    /// <summary>
    /// Matching ignores case. The pattern looks for private key headers, a few fixed token shapes,
    /// and a credential-like name followed by a colon or equals sign and at least eight non-space
    /// characters.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----|\b(AKIA|ASIA)[0-9A-Z]{16}\b|\bgh[pousr]_[A-Za-z0-9]{30,}\b|\bxox[abpr]-[A-Za-z0-9-]{10,}\b|\bsk-[A-Za-z0-9_-]{20,}\b|\b(password|passwd|pwd|secret|api[_-]?key|access[_-]?token|client[_-]?secret)\s*[:=]\s*['""]?[^\s'""]{8,}", RegexOptions.IgnoreCase)]
    private static partial Regex SecretPattern();
}
