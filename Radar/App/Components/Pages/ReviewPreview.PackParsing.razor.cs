/*
 * Turns review output into ReviewPackViewModel data. A structured ReviewResult can be mapped on
 * its own. Markdown is split into "## " sections, and each section into subsections through
 * SplitSubsections. Small line-by-line state machines then pick labeled fields, explanation and
 * suggested-comment text out of each subsection while skipping embedded context blocks. The merge
 * methods pair structured items with parsed ones by position: structured values come first, parsed
 * values fill gaps, and fixed defaults fill the rest. Evidence records are turned into display
 * details, code snippets and limitation notes.
 */
using Radar.App.Components.Shared;
using Radar.Application.Comments;
using Radar.Application.Reviews;
using Radar.Domain.Reviews;

namespace Radar.App.Components.Pages;

public sealed partial class ReviewPreview
{
    private sealed partial record ReviewPackViewModel
    {
        private static ReviewPackViewModel FromStructuredReview(ReviewResult review)
        {
            // Merging with an empty parsed list means every value comes from the structured review
            // or from a default. Excluded files and metadata get fixed placeholders.
            var findings = MergeStructuredFindings(review.Findings, []);

            return new ReviewPackViewModel(
                review.Summary.Overview,
                review.RiskLevel.ToString(),
                RiskNarrativeFor(findings),
                review.SuggestedReviewFocus,
                findings,
                MergeStructuredFindings(review.ExistingIssues, []),
                MergeStructuredQuestions(review.Questions, []),
                review.FileNotes.Select(static note => new FileNoteViewModel(
                    note.FilePath,
                    CleanFileNoteSummary(note.Summary))).ToArray(),
                "None.",
                "Not available.");
        }

        /// <summary>
        /// Line endings are normalized to LF first. Each line starting with "## " opens a section
        /// named by the trimmed rest of the line. "### " lines do not match and stay in the body.
        /// For example, "## Summary\nText\n## Risk Level\nHigh" gives Summary "Text" and Risk Level
        /// "High". Lines before the first heading are dropped, and a repeated heading overwrites
        /// the earlier one.
        /// </summary>
        private static Dictionary<string, string> SplitSections(string markdown)
        {
            var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string current = string.Empty;
            var buffer = new List<string>();

            // Only named sections are stored, so text after an empty "## " heading is discarded.
            void Save()
            {
                if (!string.IsNullOrEmpty(current))
                {
                    sections[current] = string.Join('\n', buffer).Trim();
                }
            }

            foreach (var line in lines)
            {
                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    Save();
                    current = line[3..].Trim();
                    buffer.Clear();
                }
                else if (!string.IsNullOrEmpty(current))
                {
                    buffer.Add(line);
                }
            }

            // Stores the final section, which no later heading would have flushed.
            Save();
            return sections;
        }

        /// <summary>
        /// A missing section becomes an empty string, which every parser here treats as no content.
        /// </summary>
        private static string ReadSection(Dictionary<string, string> sections, string name)
            => sections.TryGetValue(name, out var value) ? value : string.Empty;

        /// <summary>
        /// Each line is trimmed. Lines reading "None." are dropped, a leading "- " is removed, and
        /// the rest passes through CleanInline, with blank results dropped. For example, "- Check
        /// auth\nNone." gives the single item "Check auth". Other bullet markers are not stripped.
        /// </summary>
        private static IReadOnlyList<string> ParseList(string section)
        {
            return section.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !line.Equals("None.", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.StartsWith("- ", StringComparison.Ordinal) ? line[2..] : line)
                .Select(CleanInline)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
        }

        private static IReadOnlyList<FindingViewModel> MergeStructuredFindings(
            IReadOnlyList<ReviewFinding> findings,
            IReadOnlyList<FindingViewModel> parsedFindings)
        {
            // The output has one entry per structured finding. Parsed entries beyond that count
            // are ignored, and structured findings without a parsed partner fall back to defaults.
            return findings
                .Select((finding, index) =>
                {
                    var parsed = index < parsedFindings.Count ? parsedFindings[index] : null;
                    // Without a parsed title, the title is built from the finding's Id and
                    // Category, for example "F-3: Security".
                    var title = parsed?.Title ?? finding.Id + ": " + finding.Category;
                    // Severity always comes from the structured finding, never from the parsed
                    // markdown.
                    var severity = NormalizeSeverity(finding.Severity);
                    var confidence = Normalize(finding.Confidence, parsed?.Confidence ?? "Medium");
                    var category = Normalize(finding.Category, parsed?.Category ?? "General");
                    // A structured file path wins. The parsed location is used only when the
                    // structured path is blank.
                    var location = LocationFor(finding.FilePath, finding.LineNumber, finding.HunkReference, parsed?.Location);
                    var explanation = ReviewInlineMarkdown.StripExplanationLabel(Normalize(finding.Explanation, parsed?.Explanation ?? "No explanation supplied."));
                    // The suggested comment is cut at the first context or evidence-hint marker,
                    // so embedded context does not leak into posted text.
                    var suggestedComment = CleanSuggestedComment(Normalize(finding.SuggestedComment, parsed?.SuggestedComment ?? string.Empty));
                    // Evidence comes only from structured data, because parsed findings carry no
                    // evidence model.
                    var evidenceLabel = EvidenceLabel(finding.Evidence);
                    var evidence = ToEvidence(finding.Evidence);
                    // An explicit structured verdict wins; otherwise a parsed "- Cross-check:"
                    // line applies.
                    var verification = ToVerification(finding.Verification) ?? parsed?.Verification;
                    return new FindingViewModel(
                        finding.Id,
                        title,
                        severity,
                        confidence,
                        category,
                        location,
                        explanation,
                        suggestedComment,
                        evidenceLabel,
                        evidence,
                        verification);
                })
                .ToArray();
        }

        private static string RiskNarrativeFor(IReadOnlyList<FindingViewModel> findings)
        {
            var refutedCount = findings.Count(static finding => finding.Verification?.IsRefuted == true);
            // For example, with 3 findings and 1 refuted, the text is "2 issues identified.
            // Validate the evidence before posting comments. 1 candidate finding was ruled out by
            // cross-check."
            var actionableCount = findings.Count - refutedCount;

            if (findings.Count == 0)
            {
                return "No structured findings were extracted.";
            }

            if (actionableCount == 0)
            {
                return refutedCount == 1
                    ? "The only candidate finding was ruled out by cross-check."
                    : $"All {refutedCount} candidate findings were ruled out by cross-check.";
            }

            var narrative = $"{actionableCount} issue{(actionableCount == 1 ? string.Empty : "s")} identified. Validate the evidence before posting comments.";

            return refutedCount > 0
                ? $"{narrative} {refutedCount} candidate finding{(refutedCount == 1 ? " was" : "s were")} ruled out by cross-check."
                : narrative;
        }

        private static VerificationDisplayModel? ToVerification(ReviewFindingVerification? verification)
        {
            // Any verdict other than Confirmed or Refuted shows as inconclusive. A null
            // verification returns null, so the merge can fall back to a parsed cross-check line.
            return verification is null
                ? null
                : verification.Verdict switch
                {
                    ReviewFindingVerificationVerdict.Confirmed => new VerificationDisplayModel(
                        "Cross-checked ✓",
                        verification.Reason,
                        "verification-badge confirmed",
                        IsConfirmed: true,
                        IsRefuted: false),
                    ReviewFindingVerificationVerdict.Refuted => new VerificationDisplayModel(
                        "Refuted by cross-check",
                        verification.Reason,
                        "verification-badge refuted",
                        IsConfirmed: false,
                        IsRefuted: true),
                    _ => new VerificationDisplayModel(
                        "Cross-check inconclusive",
                        verification.Reason,
                        "verification-badge unverified",
                        IsConfirmed: false,
                        IsRefuted: false)
                };
        }

        private static VerificationDisplayModel? ParseVerificationLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Splits once, on an em dash only. For example, "`Refuted` — handled upstream" gives a
            // refuted badge with the reason "handled upstream". "Confirmed - ok" keeps its hyphen
            // in the label, still matches Confirmed, and has no reason.
            var parts = value.Split('—', 2, StringSplitOptions.TrimEntries);
            var label = parts[0].Trim().Trim('`');
            var reason = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : null;

            // Prefix matching ignores case, so "confirmed by tests" also counts as confirmed.
            if (label.StartsWith("Confirmed", StringComparison.OrdinalIgnoreCase))
            {
                return new VerificationDisplayModel(
                    "Cross-checked ✓",
                    reason,
                    "verification-badge confirmed",
                    IsConfirmed: true,
                    IsRefuted: false);
            }

            if (label.StartsWith("Refuted", StringComparison.OrdinalIgnoreCase))
            {
                return new VerificationDisplayModel(
                    "Refuted by cross-check",
                    reason,
                    "verification-badge refuted",
                    IsConfirmed: false,
                    IsRefuted: true);
            }

            return new VerificationDisplayModel(
                "Cross-check inconclusive",
                reason,
                "verification-badge unverified",
                IsConfirmed: false,
                IsRefuted: false);
        }

        private static IReadOnlyList<QuestionViewModel> MergeStructuredQuestions(
            IReadOnlyList<ReviewQuestion> questions,
            IReadOnlyList<QuestionViewModel> parsedQuestions)
        {
            return questions
                .Select((question, index) =>
                {
                    var parsed = index < parsedQuestions.Count ? parsedQuestions[index] : null;
                    return new QuestionViewModel(
                        Normalize(question.Id, parsed?.Id ?? $"Q-{index + 1}"),
                        Normalize(question.Question, parsed?.Question ?? "Clarify this change."),
                        LocationFor(question.FilePath, question.LineNumber, null, parsed?.Location),
                        Normalize(question.Reason, parsed?.Reason ?? "Raised by the model."),
                        EvidenceLabel(question.Evidence),
                        ToEvidence(question.Evidence));
                })
                .ToArray();
        }

        private static EvidenceDisplayModel? ToEvidence(ReviewFindingEvidence? evidence)
        {
            if (evidence is null)
            {
                return null;
            }

            // Details are added in this order: File, Line/Hunk, Source, Status, and Coverage when
            // it has a value.
            var details = new List<EvidenceDetailDisplay>();

            if (!string.IsNullOrWhiteSpace(evidence.FilePath))
            {
                details.Add(new EvidenceDetailDisplay("File", evidence.FilePath));
            }

            if (!string.IsNullOrWhiteSpace(evidence.HunkReference))
            {
                details.Add(new EvidenceDetailDisplay("Line/Hunk", evidence.HunkReference));
            }
            else if (evidence.StartLine.HasValue || evidence.EndLine.HasValue)
            {
                var range = evidence.StartLine == evidence.EndLine
                    ? evidence.StartLine?.ToString() ?? "?"
                    : $"{evidence.StartLine?.ToString() ?? "?"}-{evidence.EndLine?.ToString() ?? "?"}";
                details.Add(new EvidenceDetailDisplay("Line/Hunk", "Approx. " + range));
            }

            details.Add(new EvidenceDetailDisplay("Source", ReviewDisplayFormat.EvidenceSourceLabel(evidence.Source)));
            details.Add(new EvidenceDetailDisplay("Status", Display(evidence.ContextStatus)));

            if (evidence.CoverageLevel.HasValue)
            {
                details.Add(new EvidenceDetailDisplay("Coverage", evidence.CoverageLevel.Value.ToString()));
            }

            var snippets = evidence.Snippets.Select((snippet, index) => new EvidenceSnippetDisplay(
                SnippetLabel(snippet, index),
                string.IsNullOrWhiteSpace(snippet.Language) ? "text" : snippet.Language,
                EvidenceSnippetText(snippet))).ToArray();

            // Copied into a new list, so the notes added below do not alter the evidence record.
            var limitations = evidence.Limitations.ToList();
            // A standard note is added only when no existing limitation already mentions
            // truncation or redaction.
            if (evidence.WasSnippetTruncated &&
                !limitations.Any(static item => item.Contains("truncated", StringComparison.OrdinalIgnoreCase)))
            {
                limitations.Add("This context excerpt was truncated to keep the review pack readable.");
            }
            if (evidence.ContainsRedactions &&
                !limitations.Any(static item => item.Contains("redacted", StringComparison.OrdinalIgnoreCase)))
            {
                limitations.Add("Potential secret-like values were redacted from this context.");
            }

            // Limitations about the file being the only included PR file are taken out of the list
            // and reported as a flag instead.
            var hadFileGranularityNote = limitations.Any(static item => item.Contains("only included PR file", StringComparison.OrdinalIgnoreCase));
            if (hadFileGranularityNote)
            {
                limitations.RemoveAll(static item => item.Contains("only included PR file", StringComparison.OrdinalIgnoreCase));
            }

            // The identity is computed from the path, the line bounds and the snippet contents
            // joined by a "---" separator line.
            var excerptIdentity = ReviewEvidencePresentation.ComputeExcerptIdentity(
                evidence.FilePath,
                evidence.StartLine,
                evidence.EndLine,
                string.Join("\n---\n", snippets.Select(static snippet => snippet.Content)));

            return new EvidenceDisplayModel(
                EvidenceLabel(evidence),
                string.IsNullOrWhiteSpace(evidence.ContextSummary) ? Display(evidence.EvidenceConfidence) + " confidence supporting context." : evidence.ContextSummary,
                evidence.FilePath,
                evidence.StartLine,
                evidence.EndLine,
                hadFileGranularityNote,
                excerptIdentity,
                details,
                snippets,
                evidence.WhyThisMatters,
                limitations);
        }

        private static string SnippetLabel(ReviewEvidenceSnippet snippet, int index)
        {
            // A snippet with a hunk header gets only its kind as label, because the header itself
            // is shown in the content. Otherwise the label uses the line range, and failing that a
            // 1-based position, for example "Diff 1".
            var kind = Display(snippet.Kind);
            if (!string.IsNullOrWhiteSpace(snippet.HunkHeader))
            {
                return kind;
            }

            if (snippet.StartLine.HasValue || snippet.EndLine.HasValue)
            {
                var range = snippet.StartLine == snippet.EndLine
                    ? snippet.StartLine?.ToString() ?? "?"
                    : $"{snippet.StartLine?.ToString() ?? "?"}-{snippet.EndLine?.ToString() ?? "?"}";
                return $"{kind} - lines {range}";
            }

            return $"{kind} {index + 1}";
        }

        private static string EvidenceSnippetText(ReviewEvidenceSnippet snippet)
        {
            // The header is prepended only when the content does not already begin with it after
            // leading whitespace, so it never shows twice.
            if (string.IsNullOrWhiteSpace(snippet.HunkHeader) || StartsWithHunkHeader(snippet))
            {
                return snippet.Content;
            }

            return snippet.HunkHeader + Environment.NewLine + snippet.Content;
        }

        private static bool StartsWithHunkHeader(ReviewEvidenceSnippet snippet)
            => snippet.Content.TrimStart().StartsWith(snippet.HunkHeader, StringComparison.Ordinal);

        private static string EvidenceLabel(ReviewFindingEvidence? evidence)
        {
            if (evidence is not null)
            {
                // The result takes the form "<availability>, <confidence> confidence".
                return $"{Display(evidence.Availability)}, {Display(evidence.EvidenceConfidence)} confidence";
            }

            return "Evidence not attached";
        }

        private static string LocationFor(string? filePath, int? lineNumber, string? hunkReference, string? fallback)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return string.IsNullOrWhiteSpace(fallback) ? "Location not specified" : fallback;
            }

            if (!string.IsNullOrWhiteSpace(hunkReference))
            {
                return filePath + " " + hunkReference;
            }

            return lineNumber.HasValue
                ? $"{filePath} line {lineNumber}"
                : filePath;
        }

        /// <summary>
        /// Non-blank values are trimmed; the fallback is returned unchanged.
        /// </summary>
        private static string Normalize(string? value, string fallback)
            => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

        private static IReadOnlyList<QuestionViewModel> ParseQuestions(string section)
        {
            // Questions use "None." as their empty marker, while findings use "None found.".
            if (string.IsNullOrWhiteSpace(section) || section.Trim().Equals("None.", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }

            var blocks = SplitSubsections(section);
            if (blocks.Count == 0)
            {
                // Without subsections, each list line becomes a question with a positional id and
                // default reason and evidence.
                return ParseList(section)
                    .Select((question, index) => new QuestionViewModel($"Q-{index + 1}", question, string.Empty, "Raised by the model.", "Evidence not attached", null))
                    .ToArray();
            }

            return blocks.Select((block, index) =>
            {
                // The id is the text before the first colon, and only if it starts with an
                // uppercase Q. For example, "Q2: Error handling" gives "Q2", and "Error handling"
                // gives "Q-n" by position.
                var idFromHeading = block.Heading.Split(':', 2)[0].Trim();
                var id = string.IsNullOrWhiteSpace(idFromHeading) || !idFromHeading.StartsWith('Q')
                    ? $"Q-{index + 1}"
                    : idFromHeading;

                var file = "general";
                var evidence = "Evidence not attached";
                var questionLines = new List<string>();
                var reasonLines = new List<string>();
                var collectingQuestion = false;
                var contextStarted = false;

                foreach (var rawLine in block.Lines)
                {
                    var line = rawLine.Trim();

                    // Once a context boundary is seen, every later line in the block is ignored,
                    // including labeled fields.
                    if (IsContextBoundary(line))
                    {
                        contextStarted = true;
                        collectingQuestion = false;
                        continue;
                    }

                    if (contextStarted)
                    {
                        continue;
                    }

                    // Field labels are checked before question collection, so a "- File:" line
                    // inside the question text still sets the file.
                    if (line.StartsWith("- File:", StringComparison.OrdinalIgnoreCase))
                    {
                        file = CleanInline(ValueAfterColon(line));
                    }
                    else if (line.StartsWith("- Evidence:", StringComparison.OrdinalIgnoreCase))
                    {
                        evidence = CleanInline(ValueAfterColon(line));
                    }
                    else if (line.StartsWith("Question:", StringComparison.OrdinalIgnoreCase))
                    {
                        collectingQuestion = true;
                    }
                    else if (collectingQuestion)
                    {
                        // Blank lines before the first question line are skipped; a blank line
                        // after it ends the question.
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            if (questionLines.Count > 0)
                            {
                                collectingQuestion = false;
                            }

                            continue;
                        }

                        // A leading "> " quote marker is removed from each question line.
                        questionLines.Add(CleanInline(line.StartsWith("> ", StringComparison.Ordinal) ? line[2..] : line));
                    }
                    else if (!string.IsNullOrWhiteSpace(line) && !IsContextMetadataLine(line))
                    {
                        reasonLines.Add(CleanInline(line));
                    }
                }

                var question = string.Join(" ", questionLines).Trim();
                if (string.IsNullOrWhiteSpace(question))
                {
                    // An empty question falls back to CategoryFromHeading, and only then to the
                    // default text below.
                    question = CategoryFromHeading(block.Heading);
                }

                var reason = string.Join(" ", reasonLines).Trim();
                return new QuestionViewModel(
                    id,
                    string.IsNullOrWhiteSpace(question) ? "Clarify this change." : question,
                    file.Equals("general", StringComparison.OrdinalIgnoreCase) ? string.Empty : file,
                    reason,
                    evidence,
                    null);
            }).ToArray();
        }

        private static IReadOnlyList<FileNoteViewModel> ParseFileNotes(string section)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                return [];
            }

            var notes = new List<FileNoteViewModel>();

            foreach (var block in SplitSubsections(section))
            {
                // The subsection heading is used as the file path. Raw lines starting with "- "
                // are dropped; indented bullets are kept in the summary.
                var summary = CleanBlock(string.Join('\n', block.Lines.Where(line => !line.StartsWith("- ", StringComparison.Ordinal))));
                notes.Add(new FileNoteViewModel(block.Heading, CleanFileNoteSummary(summary)));
            }

            return notes;
        }

        private static IReadOnlyList<FindingViewModel> ParseFindings(string section)
        {
            if (string.IsNullOrWhiteSpace(section) || section.Trim().Equals("None found.", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }

            var blocks = SplitSubsections(section);
            var findings = new List<FindingViewModel>();

            foreach (var block in blocks)
            {
                // Defaults apply when a block has no matching labeled line. A later label of the
                // same kind overwrites an earlier one.
                var severity = "Info";
                var confidence = "Medium";
                var location = "Location not specified";
                var evidence = "Evidence not attached";
                VerificationDisplayModel? verification = null;
                var explanation = new List<string>();
                var suggested = new List<string>();
                var suggestedStarted = false;
                var contextStarted = false;

                foreach (var rawLine in block.Lines)
                {
                    var line = rawLine.Trim();

                    // A context boundary ends the explanation and suggested comment, but labeled
                    // fields such as "- Severity:" after it are still read.
                    if (IsContextBoundary(line))
                    {
                        suggestedStarted = false;
                        contextStarted = true;
                        continue;
                    }

                    if (line.StartsWith("- Severity:", StringComparison.OrdinalIgnoreCase))
                    {
                        severity = CleanInline(ValueAfterColon(line));
                    }
                    else if (line.StartsWith("- Confidence:", StringComparison.OrdinalIgnoreCase))
                    {
                        confidence = CleanInline(ValueAfterColon(line));
                    }
                    else if (line.StartsWith("- Location:", StringComparison.OrdinalIgnoreCase))
                    {
                        location = CleanInline(ValueAfterColon(line));
                    }
                    else if (line.StartsWith("- Evidence:", StringComparison.OrdinalIgnoreCase))
                    {
                        evidence = CleanInline(ValueAfterColon(line));
                    }
                    else if (!line.StartsWith("- EvidenceHint:", StringComparison.OrdinalIgnoreCase)
                             && !line.StartsWith("- Evidence hint:", StringComparison.OrdinalIgnoreCase)
                             && !line.StartsWith("EvidenceHint:", StringComparison.OrdinalIgnoreCase)
                             && !line.StartsWith("Evidence hint:", StringComparison.OrdinalIgnoreCase)
                             && !line.StartsWith("- Hunk:", StringComparison.OrdinalIgnoreCase)
                             && !line.StartsWith("- Speculative:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.StartsWith("- Cross-check:", StringComparison.OrdinalIgnoreCase))
                        {
                            verification = ParseVerificationLine(ValueAfterColon(line));
                        }
                        else if (line.StartsWith("Suggested comment:", StringComparison.OrdinalIgnoreCase)
                            || line.StartsWith("Reviewer note:", StringComparison.OrdinalIgnoreCase))
                        {
                            suggestedStarted = true;
                        }
                        else if (suggestedStarted)
                        {
                            // A boundary also sets contextStarted, so no later lines are added to
                            // the explanation either.
                            if (IsSuggestedCommentBoundary(line))
                            {
                                suggestedStarted = false;
                                contextStarted = true;
                                continue;
                            }

                            var cleanedSuggestedLine = line.StartsWith("> ", StringComparison.Ordinal)
                                ? line[2..]
                                : line;
                            // Each line is cut at any embedded marker. Lines left blank are
                            // dropped, and the rest are joined with newlines.
                            cleanedSuggestedLine = CleanSuggestedComment(cleanedSuggestedLine);
                            if (!string.IsNullOrWhiteSpace(cleanedSuggestedLine))
                            {
                                suggested.Add(CleanInline(cleanedSuggestedLine));
                            }
                        }
                        else if (!contextStarted && !string.IsNullOrWhiteSpace(line))
                        {
                            explanation.Add(line);
                        }
                    }
                }

                findings.Add(new FindingViewModel(
                    SourceIdFromHeading(block.Heading),
                    block.Heading,
                    NormalizeSeverity(severity),
                    confidence,
                    CategoryFromHeading(block.Heading),
                    location,
                    ReviewInlineMarkdown.StripExplanationLabel(string.Join(" ", explanation)),
                    string.Join(Environment.NewLine, suggested),
                    evidence,
                    null,
                    verification));
            }

            return findings;
        }

        private static bool IsSuggestedCommentBoundary(string line)
        {
            // Besides context lines, a suggested comment ends at metadata lines, a new heading, a
            // code fence or an evidence hint.
            return IsContextBoundary(line)
                || IsContextMetadataLine(line)
                || line.Trim().StartsWith("## ", StringComparison.Ordinal)
                || line.Trim().StartsWith("### ", StringComparison.Ordinal)
                || line.Trim().StartsWith("```", StringComparison.Ordinal)
                || line.Trim().StartsWith("EvidenceHint:", StringComparison.OrdinalIgnoreCase)
                || line.Trim().StartsWith("Evidence hint:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsContextBoundary(string line)
        {
            // Leading dashes and spaces are stripped after cleaning, so "- Context note: x" and
            // "Context note: x" both count as boundaries.
            var normalized = CleanInline(line.Trim()).TrimStart('-', ' ').Trim();
            return normalized.StartsWith("Context from PR:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Why this context matters:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Context limitations:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Context note:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsContextMetadataLine(string line)
        {
            var normalized = CleanInline(line.Trim()).TrimStart('-', ' ').Trim();
            return normalized.StartsWith("Status:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("File:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Evidence:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Line/Hunk:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Coverage:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("EvidenceHint:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Evidence hint:", StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanSuggestedComment(string value)
        {
            // Each marker cuts the text at its first occurrence, so the result ends before the
            // earliest marker present. For example, "Add a test. Context note: x" becomes "Add a
            // test.". Trimming happens only when a marker was found.
            foreach (var marker in new[]
                     {
                         "EvidenceHint:",
                         "Evidence hint:",
                         "Context from PR:",
                         "Why this context matters:",
                         "Context limitations:",
                         "Context note:"
                     })
            {
                var index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    value = value[..index].Trim();
                }
            }

            return value;
        }
    }
}
