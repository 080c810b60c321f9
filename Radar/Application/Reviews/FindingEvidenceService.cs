/*
 * Attaches evidence to review findings, existing issues and, when the options allow, questions,
 * each built from the one review-context file its path resolves to. Included files are searched
 * before excluded ones, first by exact normalized path and then by a unique suffix match. For a
 * diff file the evidence is the hunk that holds the line, or else the nearest hunk within a
 * window. For a current-content file it is an excerpt of lines. Otherwise it is an empty entry
 * with one limitation text. Each non-empty entry holds a single snippet, bounded by the options'
 * line and character limits.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Attaches to each finding (and question) the diff hunk of the review context that holds its line,
/// a nearby hunk, or an excerpt of the file's current content; otherwise says why there is none.
/// </summary>
public sealed class FindingEvidenceService : IFindingEvidenceService
{
    public Task<ReviewResult> AttachEvidenceAsync(
        ReviewResult review,
        PullRequestReviewContext context,
        FindingEvidenceOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        options = options.Normalize();

        // Low-confidence findings keep whatever Evidence they already had unless the options ask
        // to include them; existing issues follow the same rule.
        ReviewFinding Attach(ReviewFinding finding)
            => !options.IncludeEvidenceForLowConfidenceFindings && string.Equals(finding.Confidence, "Low", StringComparison.OrdinalIgnoreCase)
                ? finding
                : finding with { Evidence = Build(finding.Id, finding.FilePath, finding.LineNumber, context, options) };

        // No work here awaits anything, so a completed task is returned. The review is copied with
        // new arrays.
        return Task.FromResult(review with
        {
            Findings = review.Findings.Select(Attach).ToArray(),
            ExistingIssues = review.ExistingIssues.Select(Attach).ToArray(),
            Questions = options.IncludeEvidenceForQuestions
                ? review.Questions.Select(question => question with { Evidence = Build(question.Id, question.FilePath, question.LineNumber, context, options) }).ToArray()
                : review.Questions
        });
    }

    private static ReviewFindingEvidence? Build(string id, string? filePath, int? line, PullRequestReviewContext context, FindingEvidenceOptions options)
    {
        // A finding without a path gets null evidence, not an Unavailable entry.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        var file = Find(context.IncludedFiles, filePath);
        if (file is null)
        {
            var excluded = Find(context.ExcludedFiles, filePath);
            return excluded is null
                ? Empty(filePath, line, ReviewEvidenceAvailability.Unavailable, ReviewEvidenceSource.None, ReviewFindingContextStatus.UnknownFile,
                    "The file is not part of this pull request's review context.")
                : Empty(excluded.Path, line, ReviewEvidenceAvailability.MetadataOnly, ReviewEvidenceSource.Metadata, ReviewFindingContextStatus.MetadataOnly,
                    $"The file was excluded from the review ({excluded.ExclusionDetail ?? excluded.ExclusionReason?.ToString() ?? "excluded"}).");
        }

        if (file.ContentMode == FileContentMode.Diff && options.PreferDiffHunks)
        {
            var hunks = ReviewDiffText.ReadHunks(file.ContentOrDiff);
            // An exact match needs the line inside the hunk's new-side range, both bounds
            // inclusive. A finding without a line never matches exactly.
            var exact = line is { } target ? hunks.FirstOrDefault(hunk => target >= hunk.NewStart && target <= hunk.NewEnd) : null;
            if (exact is not null)
            {
                return FromHunk(id, file, line, exact, ReviewEvidenceAvailability.ExactDiffHunk, ReviewEvidenceConfidence.High, ReviewFindingContextStatus.Verified, options);
            }

            var nearby = line is { } near
                ? hunks.Where(hunk => Distance(hunk, near) <= options.NearbyLineWindow).OrderBy(hunk => Distance(hunk, near)).FirstOrDefault()
                : hunks.Count == 1 ? hunks[0] : null;
            if (nearby is not null)
            {
                return FromHunk(id, file, line, nearby, ReviewEvidenceAvailability.NearbyDiffHunk, ReviewEvidenceConfidence.Medium,
                    line is null ? ReviewFindingContextStatus.Ambiguous : ReviewFindingContextStatus.Approximate, options);
            }

            return Empty(file.Path, line, ReviewEvidenceAvailability.MetadataOnly, ReviewEvidenceSource.Metadata, ReviewFindingContextStatus.Unavailable,
                line is null
                    ? "The finding names no line, so no hunk could be picked."
                    : $"Line {line} is outside the changed hunks that were supplied to the model.");
        }

        // Only CurrentContent files with text get an excerpt. A diff file while PreferDiffHunks is
        // off, or an empty content, falls through to metadata-only evidence.
        if (file.ContentMode == FileContentMode.CurrentContent && options.FallBackToFileExcerpt && !string.IsNullOrEmpty(file.ContentOrDiff))
        {
            var lines = file.ContentOrDiff.Replace("\r\n", "\n").Split('\n');
            var status = line is { } at && at <= lines.Length ? ReviewFindingContextStatus.Verified : ReviewFindingContextStatus.Ambiguous;
            var center = status == ReviewFindingContextStatus.Verified ? line!.Value : 1;
            var start = Math.Max(1, center - options.MaxSnippetLines / 2);
            var end = Math.Min(lines.Length, start + options.MaxSnippetLines - 1);
            // The start and end lines count from 1 and are inclusive, so the slice runs from start
            // - 1 up to end.
            var (content, truncated) = Bound(string.Join('\n', lines[(start - 1)..end]), options);
            var snippet = new ReviewEvidenceSnippet($"{id}-E1", LanguageFor(file.Path), file.Path, null, start, end, content,
                ReviewEvidenceSnippetKind.CurrentContentExcerpt, truncated, false);
            return new ReviewFindingEvidence(
                ReviewEvidenceAvailability.FileExcerpt, ReviewEvidenceSource.Stage3CurrentContent,
                status == ReviewFindingContextStatus.Verified ? ReviewEvidenceConfidence.High : ReviewEvidenceConfidence.Low,
                file.Path, start, end, string.Empty, [snippet],
                $"Current content of {file.Path}, lines {start}-{end}.",
                "This is the file content the model was given for this finding.",
                status == ReviewFindingContextStatus.Verified ? [] : ["The finding's line could not be matched; the excerpt shows the start of the file."],
                truncated, false, status);
        }

        return Empty(file.Path, line, ReviewEvidenceAvailability.MetadataOnly, ReviewEvidenceSource.Metadata, ReviewFindingContextStatus.MetadataOnly,
            $"Only metadata was available for this file ({file.ContentMode}).");
    }

    /// <summary>
    /// A hunk longer than MaxSnippetLines is cut to a window of that size around the line's
    /// position, clamped to the hunk's ends. Example: 100 lines, limit 20, line at index 60: the
    /// window starts at 50. A line that is not found gives index -1, which is clamped to 0, so the
    /// window starts at the top of the hunk.
    /// </summary>
    private static ReviewFindingEvidence FromHunk(
        string id,
        FileChangeContext file,
        int? line,
        DiffHunk hunk,
        ReviewEvidenceAvailability availability,
        ReviewEvidenceConfidence confidence,
        ReviewFindingContextStatus status,
        FindingEvidenceOptions options)
    {
        var lines = hunk.Lines;
        var truncated = false;
        if (lines.Count > options.MaxSnippetLines)
        {
            var index = line is { } target ? Math.Max(0, lines.FindIndex(item => item.NewLineNumber == target)) : 0;
            var from = Math.Clamp(index - options.MaxSnippetLines / 2, 0, lines.Count - options.MaxSnippetLines);
            lines = lines.GetRange(from, options.MaxSnippetLines);
            truncated = true;
        }

        // The header is prepended before the character bound, so the header counts against
        // MaxSnippetCharacters; either kind of cut marks the snippet as truncated.
        var (content, cut) = Bound(hunk.Header + "\n" + string.Join('\n', lines.Select(item => item.Text)), options);
        var numbered = lines.Select(item => item.NewLineNumber).OfType<int>().ToArray();
        // Lines without a new-side number are skipped; if none have one, the hunk's own new range
        // is used.
        int? start = numbered.Length > 0 ? numbered.Min() : hunk.NewStart;
        int? end = numbered.Length > 0 ? numbered.Max() : hunk.NewEnd;
        var snippet = new ReviewEvidenceSnippet($"{id}-E1", "diff", file.Path, hunk.Header, start, end, content,
            ReviewEvidenceSnippetKind.UnifiedDiff, truncated || cut, false);
        return new ReviewFindingEvidence(
            availability, ReviewEvidenceSource.Stage3Diff, confidence,
            file.Path, start, end, hunk.Header, [snippet],
            availability == ReviewEvidenceAvailability.ExactDiffHunk
                ? $"The changed hunk of {file.Path} that holds line {line}."
                : $"The closest changed hunk of {file.Path}.",
            "This is the change the model reviewed for this finding.",
            availability == ReviewEvidenceAvailability.ExactDiffHunk ? [] : ["The finding's line is not inside this hunk; check the location."],
            truncated || cut, false, status);
    }

    /// <summary>
    /// Confidence is Unknown only for Unavailable, otherwise Low. Both the start and the end are
    /// the finding's line.
    /// </summary>
    private static ReviewFindingEvidence Empty(string filePath, int? line, ReviewEvidenceAvailability availability, ReviewEvidenceSource source, ReviewFindingContextStatus status, string limitation)
        => new(availability, source, availability == ReviewEvidenceAvailability.Unavailable ? ReviewEvidenceConfidence.Unknown : ReviewEvidenceConfidence.Low,
            filePath, line, line, string.Empty, [], string.Empty, string.Empty, [limitation], false, false, status);

    /// <summary>
    /// Paths are compared after Normalize, so case, slashes and surrounding spaces do not matter.
    /// </summary>
    private static FileChangeContext? Find(IReadOnlyList<FileChangeContext> files, string path)
    {
        var wanted = Normalize(path);
        var exact = files.FirstOrDefault(file => Normalize(file.Path) == wanted);
        if (exact is not null)
        {
            return exact;
        }

        // A path given with a prefix ("b/src/x.cs") or without its leading folders still matches one file.
        var partial = files.Where(file => Normalize(file.Path).EndsWith("/" + wanted, StringComparison.Ordinal)
                                          || wanted.EndsWith("/" + Normalize(file.Path), StringComparison.Ordinal)).Take(2).ToArray();
        // Take(2) is enough to tell a unique suffix match from an ambiguous one; two candidates
        // give null.
        return partial.Length == 1 ? partial[0] : null;
    }

    private static string Normalize(string path)
        => path.Trim().Replace('\\', '/').TrimStart('/').ToLowerInvariant();

    private static int Distance(DiffHunk hunk, int line)
        => line < hunk.NewStart ? hunk.NewStart - line : line > hunk.NewEnd ? line - hunk.NewEnd : 0;

    /// <summary>
    /// Cuts by characters, so the cut can fall in the middle of a line.
    /// </summary>
    private static (string Content, bool Truncated) Bound(string content, FindingEvidenceOptions options)
        => content.Length > options.MaxSnippetCharacters ? (content[..options.MaxSnippetCharacters], true) : (content, false);

    /// <summary>
    /// Unknown extensions and paths without one give "text".
    /// </summary>
    private static string LanguageFor(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".cs" => "csharp",
            ".ts" => "typescript",
            ".js" => "javascript",
            ".json" => "json",
            ".xml" or ".csproj" or ".props" or ".targets" => "xml",
            ".sql" => "sql",
            ".ps1" => "powershell",
            ".py" => "python",
            ".java" => "java",
            ".css" => "css",
            ".html" or ".cshtml" or ".razor" => "html",
            ".md" => "markdown",
            _ => "text"
        };
}
