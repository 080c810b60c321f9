/*
 * Holds the view-model records that the review preview renders: a pack with summary, risk,
 * findings, existing issues, questions, file notes, exclusions and metadata, plus records for
 * findings, verification badges, questions and file notes. The pack's static helpers turn review
 * Markdown into those values. They split text at "### " headings, read an ID and a category from
 * "ID: Category" headings, and strip backticks and bold markers. They also map severity words onto
 * a fixed scale that has a sort rank.
 */
using System.Text;
using Microsoft.AspNetCore.Components;

namespace Radar.App.Components.Pages;

public partial class ReviewPreview : ComponentBase
{
    private sealed partial record ReviewPackViewModel
    {
        /// <summary>
        /// The page checks these placeholder strings elsewhere: "Unknown" hides the risk section
        /// for unparsed reviews, "None." hides excluded files, and "Not available." yields no
        /// metadata.
        /// </summary>
        public static ReviewPackViewModel Empty { get; } = new(
            Summary: "No Markdown content is available for this review.",
            RiskLevel: "Unknown",
            RiskNarrative: "No risk summary was extracted.",
            SuggestedFocus: [],
            Findings: [],
            ExistingIssues: [],
            Questions: [],
            FileNotes: [],
            ExcludedFiles: "None.",
            Metadata: "Not available.");

        /// <summary>
        /// Normalizes CRLF and lone CR to LF, then starts a new subsection at each "### " line.
        /// Body lines before the first heading, or under a heading that cleans to blank, are
        /// dropped. For example, "intro\n### F1: Security\nbody" yields one subsection ("F1:
        /// Security", ["body"]).
        /// </summary>
        private static IReadOnlyList<Subsection> SplitSubsections(string section)
        {
            var result = new List<Subsection>();
            string currentHeading = string.Empty;
            var current = new List<string>();
            // Records only when a heading is active. ToArray snapshots the lines because the same
            // list is cleared and reused for the next heading.
            void Save()
            {
                if (!string.IsNullOrWhiteSpace(currentHeading))
                {
                    result.Add(new Subsection(currentHeading, current.ToArray()));
                }
            }

            foreach (var line in section.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // The match is ordinal and exact, so "#### x" does not match (its fourth character
                // is '#') and stays a body line of the current subsection.
                if (line.StartsWith("### ", StringComparison.Ordinal))
                {
                    Save();
                    currentHeading = CleanInline(line[4..].Trim());
                    current.Clear();
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(currentHeading))
                {
                    current.Add(line);
                }
            }

            // Flushes the last subsection, which no following heading would save.
            Save();
            return result;
        }

        /// <summary>
        /// Returns the trimmed text before the first colon, for example "F-3: Security" gives
        /// "F-3". It returns the whole trimmed heading when there is no colon or the colon is the
        /// first character.
        /// </summary>
        private static string SourceIdFromHeading(string heading)
        {
            var colon = heading.IndexOf(':', StringComparison.Ordinal);
            return colon > 0 ? heading[..colon].Trim() : heading.Trim();
        }

        /// <summary>
        /// Falls back to "General" only when there is no colon or the colon is the last character.
        /// A colon followed only by spaces gives an empty string.
        /// </summary>
        private static string CategoryFromHeading(string heading)
        {
            var colon = heading.IndexOf(':', StringComparison.Ordinal);
            return colon >= 0 && colon + 1 < heading.Length
                ? heading[(colon + 1)..].Trim()
                : "General";
        }

        /// <summary>
        /// Unlike the heading helpers, this returns the original untrimmed line when there is no
        /// usable text after a colon.
        /// </summary>
        private static string ValueAfterColon(string line)
        {
            var idx = line.IndexOf(':', StringComparison.Ordinal);
            return idx >= 0 && idx + 1 < line.Length ? line[(idx + 1)..].Trim() : line;
        }

        /// <summary>
        /// Splits on '\n' only. Trimming each line also removes a trailing '\r'. Blank lines are
        /// dropped, and the rest are rejoined with the platform newline.
        /// </summary>
        private static string CleanBlock(string value)
        {
            return string.Join(Environment.NewLine, value.Split('\n')
                .Select(line => CleanInline(line.Trim()))
                .Where(line => !string.IsNullOrWhiteSpace(line)))
                .Trim();
        }

        /// <summary>
        /// Treats the placeholder "No summary supplied." (any case) as an empty summary, so it
        /// reads like a missing one.
        /// </summary>
        private static string CleanFileNoteSummary(string? summary)
        {
            var value = summary?.Trim() ?? string.Empty;
            return value.Equals("No summary supplied.", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value;
        }

        /// <summary>
        /// Removes every backtick and every "**" pair. Single asterisks and underscores are left in
        /// place.
        /// </summary>
        private static string CleanInline(string value)
        {
            return value
                .Replace("`", string.Empty, StringComparison.Ordinal)
                .Replace("**", string.Empty, StringComparison.Ordinal)
                .Trim();
        }

        /// <summary>
        /// Inserts a space before an uppercase letter whose preceding character is not uppercase.
        /// "DraftOnly" becomes "Draft Only", while a run of capitals stays together: "HTTPError" is
        /// unchanged.
        /// </summary>
        private static string Display(Enum value)
        {
            var text = value.ToString();
            var result = new StringBuilder();
            foreach (var ch in text)
            {
                if (result.Length > 0 && char.IsUpper(ch) && !char.IsUpper(result[^1]))
                {
                    result.Append(' ');
                }

                result.Append(ch);
            }

            return result.ToString();
        }

        /// <summary>
        /// Matches case-insensitively. Important and Warning become Major, Low becomes Minor, and
        /// Information becomes Info. Any other value passes through with its original casing.
        /// </summary>
        private static string NormalizeSeverity(string severity)
        {
            return severity.Equals("Important", StringComparison.OrdinalIgnoreCase) ? "Major" :
                severity.Equals("Warning", StringComparison.OrdinalIgnoreCase) ? "Major" :
                severity.Equals("Low", StringComparison.OrdinalIgnoreCase) ? "Minor" :
                severity.Equals("Information", StringComparison.OrdinalIgnoreCase) ? "Info" :
                severity;
        }

        /// <summary>
        /// Apply NormalizeSeverity first. Otherwise "Important" or "Warning" falls into rank 3
        /// alongside Info and unknown values.
        /// </summary>
        private static int SeveritySort(string severity)
        {
            return severity switch
            {
                var value when value.Equals("Critical", StringComparison.OrdinalIgnoreCase) => 0,
                var value when value.Equals("Major", StringComparison.OrdinalIgnoreCase) => 1,
                var value when value.Equals("Minor", StringComparison.OrdinalIgnoreCase) => 2,
                _ => 3,
            };
        }

        private sealed record Subsection(string Heading, IReadOnlyList<string> Lines);
    }

    /// <summary>
    /// Verification defaults to null, so findings built without a verification result show no
    /// verification badge data.
    /// </summary>
    private sealed record FindingViewModel(
        string Id,
        string Title,
        string Severity,
        string Confidence,
        string Category,
        string Location,
        string Explanation,
        string SuggestedComment,
        string EvidenceStatus,
        Radar.App.Components.Shared.EvidenceDisplayModel? Evidence,
        VerificationDisplayModel? Verification = null);

    /// <summary>
    /// IsRefuted defaults to false, so only callers that pass it explicitly mark a finding as
    /// refuted.
    /// </summary>
    private sealed record VerificationDisplayModel(
        string Label,
        string? Reason,
        string BadgeClass,
        bool IsConfirmed,
        bool IsRefuted = false);

    private sealed partial record QuestionViewModel(
        string Id,
        string Question,
        string Location,
        string Reason,
        string EvidenceStatus,
        Radar.App.Components.Shared.EvidenceDisplayModel? Evidence);

    private sealed record FileNoteViewModel(
        string Path,
        string Summary);
}
