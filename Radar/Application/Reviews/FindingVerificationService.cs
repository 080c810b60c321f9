/*
 * Cross-checks high-confidence findings with one extra model call each, awaited one after another,
 * sending the finding's explanation and its file's formatted diff. Only the first
 * MaxFindingsPerReview of them, in review order, are checked; other findings pass through
 * unchanged and the order is kept. An answer is read as a JSON object with a known verdict or,
 * failing that, as text that starts with a verdict name. Failed calls and answers without a
 * verdict are counted, and one warning for that count is added to the caller's message collection.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Asks the model once per high-confidence finding whether the finding's file diff bears it out.
/// A failed call or an answer without a verdict gives <see cref="ReviewFindingVerificationVerdict.CannotVerify"/>.
/// </summary>
public sealed class FindingVerificationService : IFindingVerificationService
{
    /// <summary>
    /// The JSON field names here must match the ones ReadVerdict reads: verdict, revisedConfidence
    /// and reason.
    /// </summary>
    private const string Instructions =
        """
        You double-check one finding of a code review against the change it is about.
        Answer with one JSON object only:
        { "verdict": "Confirmed | Refuted | CannotVerify", "revisedConfidence": "High | Medium | Low", "reason": "one sentence" }
        Confirmed: the diff shows the problem. Refuted: the diff shows it is not a problem. CannotVerify: the diff is not enough to tell.
        """;

    public async Task<ReviewResult> VerifyFindingsAsync(
        ReviewResult review,
        PullRequestReviewContext context,
        ReviewModelClientCall call,
        FindingVerificationOptions options,
        ICollection<ReviewGenerationMessage> messages,
        CancellationToken cancellationToken)
    {
        options = options.Normalize();
        if (!options.Enabled)
        {
            return review;
        }

        // Selection is kept as a set of ids, so any finding that shares an id with a selected one
        // is checked as well.
        var selected = review.Findings
            .Where(finding => string.Equals(finding.Confidence, "High", StringComparison.OrdinalIgnoreCase))
            .Take(options.MaxFindingsPerReview)
            .Select(finding => finding.Id)
            .ToHashSet(StringComparer.Ordinal);
        // With nothing selected, no call is made and no message is added.
        if (selected.Count == 0)
        {
            return review;
        }

        var findings = new List<ReviewFinding>(review.Findings.Count);
        var failures = 0;
        foreach (var finding in review.Findings)
        {
            if (!selected.Contains(finding.Id))
            {
                findings.Add(finding);
                continue;
            }

            var (verdict, revisedConfidence, reason, failed) = await VerifyAsync(finding, context, call, options, cancellationToken);
            // Only call errors and answers without a verdict count as failures; a finding whose
            // file is missing does not.
            failures += failed ? 1 : 0;
            findings.Add(finding with
            {
                Verification = new ReviewFindingVerification(verdict, revisedConfidence, reason, call.ProviderName, call.Model)
            });
        }

        if (failures > 0)
        {
            messages.Add(new ReviewGenerationMessage(
                "verification_unavailable",
                "Warning",
                $"{failures} finding cross-check{(failures == 1 ? string.Empty : "s")} could not be completed and {(failures == 1 ? "is" : "are")} marked as not verified.",
                string.Empty));
        }

        return review with { Findings = findings };
    }

    private static async Task<(ReviewFindingVerificationVerdict Verdict, string? RevisedConfidence, string Reason, bool Failed)> VerifyAsync(
        ReviewFinding finding,
        PullRequestReviewContext context,
        ReviewModelClientCall call,
        FindingVerificationOptions options,
        CancellationToken cancellationToken)
    {
        // The path is matched exactly, ignoring case and leading slashes, with no suffix matching.
        var file = context.IncludedFiles.FirstOrDefault(candidate =>
            string.Equals(candidate.Path.TrimStart('/'), finding.FilePath?.Trim().TrimStart('/'), StringComparison.OrdinalIgnoreCase));
        if (file is null)
        {
            return (ReviewFindingVerificationVerdict.CannotVerify, null, "The finding's file is not in the reviewed context.", false);
        }

        var diff = ReviewDiffText.Format(file);
        // Example: limit 8,000 and a 12,000-character diff: the first 8,000 characters are kept
        // and a truncation marker is added.
        if (diff.Length > options.MaxContextCharactersPerFinding)
        {
            diff = diff[..options.MaxContextCharactersPerFinding] + "\n(diff truncated)";
        }

        var prompt = new StringBuilder()
            .AppendLine($"Finding {finding.Id} ({finding.Severity}, {finding.Category}) in {file.Path}{(finding.LineNumber is { } line ? $" line {line}" : string.Empty)}:")
            .AppendLine(finding.Explanation)
            .AppendLine()
            .Append(diff)
            .ToString();
        var request = new ReviewModelRequest(
            call.ProviderName,
            call.Model,
            [new ReviewModelMessage("system", Instructions), new ReviewModelMessage("user", prompt)],
            call.MaxOutputTokens,
            call.Temperature,
            call.PreferJson,
            Metadata: new Dictionary<string, string>
            {
                ["workflow"] = "findingVerification",
                ["pullRequestId"] = context.Details.Ref.PullRequestId.ToString(CultureInfo.InvariantCulture),
                ["findingId"] = finding.Id
            });

        ReviewModelResponse response;
        try
        {
            response = await call.CompleteAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (ReviewFindingVerificationVerdict.CannotVerify, null, $"The cross-check call failed: {exception.Message}", true);
        }

        if (!response.IsSuccess)
        {
            return (ReviewFindingVerificationVerdict.CannotVerify, null, $"The cross-check call failed: {response.Error?.Message ?? "no answer"}", true);
        }

        return ReadVerdict(response.Content);
    }

    private static (ReviewFindingVerificationVerdict, string?, string, bool) ReadVerdict(string? content)
    {
        var text = content ?? string.Empty;
        // The predicate accepts a candidate object only when it holds a known verdict.
        using var document = ReviewJson.TryReadObject(text, candidate => Verdict(candidate) is not null);
        if (document is not null)
        {
            var root = document.RootElement;
            var reason = ReviewJson.String(root, "reason");
            // The revised confidence is passed on as given, without checking it against High,
            // Medium or Low.
            return (Verdict(root)!.Value, ReviewJson.String(root, "revisedConfidence"), string.IsNullOrWhiteSpace(reason) ? "No reason given." : reason, false);
        }

        // Text fallback: an answer such as "Refuted: the check exists." gives Refuted with the
        // reason "the check exists". Matching verdicts this way does not count as a failure.
        foreach (var verdict in Enum.GetValues<ReviewFindingVerificationVerdict>())
        {
            if (text.TrimStart().StartsWith(verdict.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return (verdict, null, text.Trim()[verdict.ToString().Length..].Trim(' ', ':', '-', '.') is { Length: > 0 } reason ? reason : "No reason given.", false);
            }
        }

        return (ReviewFindingVerificationVerdict.CannotVerify, null, "The cross-check answer held no verdict.", true);
    }

    /// <summary>
    /// Enum.IsDefined rejects numeric strings, which TryParse would otherwise accept as values
    /// outside the enum.
    /// </summary>
    private static ReviewFindingVerificationVerdict? Verdict(JsonElement answer)
        => Enum.TryParse<ReviewFindingVerificationVerdict>(ReviewJson.String(answer, "verdict"), ignoreCase: true, out var verdict) && Enum.IsDefined(verdict) ? verdict : null;
}
