/*
 * Turns the model's answer into a ReviewResult. It first tries a JSON object that has a summary or
 * findings property; otherwise it falls back to Markdown headings or, failing those, the raw text.
 * The JSON path reads every field through lenient helpers that substitute defaults for missing or
 * mistyped values instead of failing, and it drops questions without text and file notes without a
 * path. The Markdown path recovers only a summary, a risk level and a focus list, returns no
 * findings, and adds a warning to the caller's message collection first. The path taken is
 * recorded as ParseOutcome.
 */
using System.Globalization;
using System.Text.Json;
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using static Radar.Application.Reviews.ReviewJson;

namespace Radar.Application.Reviews;

/// <summary>
/// Reads the review JSON the prompt asks for (a code fence or text around the object is tolerated).
/// When the answer is not that JSON, its Markdown sections (or the whole text) become the summary.
/// </summary>
public sealed class ReviewResponseParser : IReviewResponseParser
{
    public ReviewResult Parse(
        ReviewModelResponse response,
        PullRequestReviewContext context,
        ReviewProfile profile,
        ReviewModelMetadata modelMetadata,
        ReviewPromptMetadata promptMetadata,
        ICollection<ReviewGenerationMessage> messages)
    {
        var text = response.Content ?? string.Empty;
        // The predicate makes an object count only if it has summary or findings. A JSON answer
        // such as {"error":"x"} therefore takes the Markdown path.
        if (TryReadObject(text, element => element.TryGetProperty("summary", out _) || element.TryGetProperty("findings", out _)) is { } root)
        {
            // The document is disposed once FromJson returns, after its values have been read out
            // into the result.
            using (root)
            {
                return FromJson(root.RootElement, modelMetadata, promptMetadata);
            }
        }

        // The warning is added even when the answer is empty. Together with ParseOutcome, it is
        // how the caller learns that no findings could be read.
        messages.Add(new ReviewGenerationMessage(
            "response_not_json",
            "Warning",
            "The model did not answer with review JSON; its text was kept as the summary.",
            string.Empty));
        return FromMarkdown(text, modelMetadata, promptMetadata);
    }

    private static ReviewResult FromJson(JsonElement root, ReviewModelMetadata modelMetadata, ReviewPromptMetadata promptMetadata)
    {
        // summary may be an object with three parts or a plain value. A plain value such as "Looks
        // fine" becomes the overview with the other two parts empty, and a missing summary leaves
        // all three empty.
        var summary = Property(root, "summary");
        var reviewSummary = summary?.ValueKind == JsonValueKind.Object
            ? new ReviewSummary(
                String(summary.Value, "overview") ?? string.Empty,
                String(summary.Value, "changeIntent") ?? string.Empty,
                String(summary.Value, "reviewerRecommendation") ?? string.Empty)
            : new ReviewSummary(summary is { } plain ? AsString(plain) ?? string.Empty : string.Empty, string.Empty, string.Empty);

        return new ReviewResult(
            Summary: reviewSummary,
            RiskLevel: Risk(String(root, "riskLevel")),
            SuggestedReviewFocus: Strings(root, "suggestedReviewFocus"),
            Findings: Findings(root, "findings", "F"),
            ExistingIssues: Findings(root, "existingIssues", "E"),
            Questions: Items(root, "questions").Select((question, index) => new ReviewQuestion(
                String(question, "id") ?? $"Q-{index + 1}",
                String(question, "question") ?? string.Empty,
                String(question, "filePath") ?? string.Empty,
                Int(question, "lineNumber"),
                String(question, "reason") ?? string.Empty)).Where(question => question.Question.Length > 0).ToArray(),
            FileNotes: Items(root, "fileNotes").Select(note => new ReviewFileNote(
                String(note, "filePath") ?? string.Empty,
                String(note, "summary") ?? string.Empty,
                Strings(note, "notes"),
                Bool(note, "wasIncludedInPrompt", true),
                String(note, "exclusionReason"))).Where(note => note.FilePath.Length > 0).ToArray(),
            ModelLimitations: Strings(root, "modelLimitations"),
            ModelMetadata: modelMetadata,
            PromptMetadata: promptMetadata,
            ParseOutcome: ReviewParseOutcome.StructuredJson);
    }

    private static ReviewResult FromMarkdown(string text, ReviewModelMetadata modelMetadata, ReviewPromptMetadata promptMetadata)
    {
        // Section keys ignore case. A repeated heading replaces the earlier section's lines, and
        // any text before the first heading belongs to no section.
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A heading is a line that starts with one or more '#' followed by a space: "## Risk
            // Level" gives the key "Risk Level", while "#tag" or an indented "# x" is ordinary
            // text.
            if (line.StartsWith('#') && line.TrimStart('#').StartsWith(' '))
            {
                current = [];
                sections[line.TrimStart('#').Trim()] = current;
            }
            else
            {
                current?.Add(line);
            }
        }

        // Returns the first of the given names whose section has non-blank text, or "" when none
        // does.
        string Section(params string[] names)
            => names.Select(name => sections.TryGetValue(name, out var lines) ? string.Join('\n', lines).Trim() : string.Empty)
                .FirstOrDefault(value => value.Length > 0) ?? string.Empty;

        var overview = Section("Summary", "Overview");
        // Without a non-empty Summary or Overview section, the whole trimmed answer becomes the
        // summary and the outcome is Fallback, even if risk or focus sections were found.
        var structured = overview.Length > 0;
        var risk = Section("Risk Level", "Risk");
        // Each focus line loses leading dashes and asterisks, so "- Auth checks" and "* Auth
        // checks" both give "Auth checks"; blank lines are dropped.
        var focus = Section("Suggested Review Focus", "Review Focus")
            .Split('\n')
            .Select(line => line.Trim().TrimStart('-', '*').Trim())
            .Where(line => line.Length > 0)
            .ToArray();

        return new ReviewResult(
            Summary: new ReviewSummary(structured ? overview : text.Trim(), string.Empty, string.Empty),
            RiskLevel: risk.Split([' ', '\n', '.', ',', ':'], StringSplitOptions.RemoveEmptyEntries)
                .Select(word => Risk(word.Trim('*', '`')))
                .FirstOrDefault(level => level != ReviewRiskLevel.Unknown),
            SuggestedReviewFocus: focus,
            Findings: [],
            ExistingIssues: [],
            Questions: [],
            FileNotes: [],
            ModelLimitations: ["The model answer was not structured JSON, so no findings could be read from it."],
            ModelMetadata: modelMetadata,
            PromptMetadata: promptMetadata,
            ParseOutcome: structured ? ReviewParseOutcome.StructuredMarkdown : ReviewParseOutcome.Fallback);
    }

    /// <summary>
    /// Missing fields get fixed defaults (severity Info, confidence Medium, category General). Ids
    /// are numbered by position with the given prefix, so the third finding without an id is "F-3",
    /// or "E-3" among existing issues.
    /// </summary>
    private static IReadOnlyList<ReviewFinding> Findings(JsonElement root, string name, string prefix)
        => Items(root, name).Select((finding, index) => new ReviewFinding(
            Id: String(finding, "id") ?? $"{prefix}-{index + 1}",
            Severity: String(finding, "severity") ?? "Info",
            Confidence: String(finding, "confidence") ?? "Medium",
            Category: String(finding, "category") ?? "General",
            FilePath: String(finding, "filePath"),
            LineNumber: Int(finding, "lineNumber"),
            HunkReference: String(finding, "hunkReference"),
            Explanation: String(finding, "explanation") ?? string.Empty,
            SuggestedComment: String(finding, "suggestedComment") ?? string.Empty,
            IsCopyReady: Bool(finding, "isCopyReady", true),
            IsSpeculative: Bool(finding, "isSpeculative", false))).ToArray();

    /// <summary>
    /// Enum.TryParse also accepts numeric strings. IsDefined rejects values that name no member, so
    /// "99" gives Unknown instead of an unnamed level.
    /// </summary>
    private static ReviewRiskLevel Risk(string? value)
        => Enum.TryParse<ReviewRiskLevel>(value?.Trim(), ignoreCase: true, out var risk) && Enum.IsDefined(risk) ? risk : ReviewRiskLevel.Unknown;

    /// <summary>
    /// A value that is not an array gives an empty list. Items that AsString turns into nothing,
    /// and empty strings, are dropped.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name)
        => Property(element, name) is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Select(AsString).OfType<string>().Where(value => value.Length > 0).ToArray()
            : [];

    private static int? Int(JsonElement element, string name)
    {
        if (Property(element, name) is not { } value)
        {
            return null;
        }

        // A JSON number counts only if it fits an int and is positive, so 0 and negative numbers
        // give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number > 0 ? number : null;
        }

        var digits = new string((AsString(value) ?? string.Empty).SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : null;
    }

    /// <summary>
    /// Real JSON booleans are used as they are. A string counts only if bool.TryParse accepts it,
    /// as "true" or "False" in any case, so "yes" or 1 gives the fallback.
    /// </summary>
    private static bool Bool(JsonElement element, string name, bool fallback)
        => Property(element, name) switch
        {
            { ValueKind: JsonValueKind.True } => true,
            { ValueKind: JsonValueKind.False } => false,
            { ValueKind: JsonValueKind.String } text when bool.TryParse(text.GetString(), out var parsed) => parsed,
            _ => fallback
        };
}
