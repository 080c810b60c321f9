/*
 * Builds the review context of one pull request through the context client of its source: the
 * details, commits and iterations, then the changes of the latest iteration (compared with the
 * base, not an earlier iteration). Each change is classified; excluded files are listed with
 * their reason. Included files carry the source's inline diff or else the fetched content, cut to
 * the per-file limit; once the file limit or the total character budget is reached, the later
 * files are excluded as OversizedTotalContext. Limits and unavailable content become warnings.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.PullRequests;

namespace Radar.Application.PullRequests;

public sealed class PullRequestReviewContextBuilder : IPullRequestReviewContextBuilder
{
    /// <summary>
    /// The first client whose Source equals the pull request's source is used; the others are
    /// ignored for that request.
    /// </summary>
    private readonly IEnumerable<IPullRequestContextClient> _clients;
    private readonly IFileChangeClassifier _classifier;
    private readonly ILogger<PullRequestReviewContextBuilder> _logger;

    public PullRequestReviewContextBuilder(IEnumerable<IPullRequestContextClient> clients, IFileChangeClassifier classifier, ILogger<PullRequestReviewContextBuilder> logger)
    {
        _clients = clients;
        _classifier = classifier;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failed result instead of throwing when no client matches or any client call
    /// throws. Cancellation still propagates, because the catch filter skips once the token is
    /// cancelled.
    /// </summary>
    public async Task<ReviewContextBuildResult> BuildAsync(PullRequestRef pullRequest, ReviewContextLimits limits, CancellationToken cancellationToken)
    {
        var client = _clients.FirstOrDefault(candidate => candidate.Source == pullRequest.Source);
        if (client is null)
        {
            return new ReviewContextBuildResult(false, null, [], $"No context client is registered for {pullRequest.Source} pull requests.");
        }

        try
        {
            var details = await client.GetPullRequestDetailsAsync(pullRequest, cancellationToken);
            var commits = await client.GetPullRequestCommitsAsync(pullRequest, cancellationToken);
            var iterations = await client.GetPullRequestIterationsAsync(pullRequest, cancellationToken);
            // Iterations are ordered by id and the highest is taken as the latest. An empty list
            // gives null, so the build goes on with no changes and a warning instead of failing.
            var latest = iterations.OrderBy(iteration => iteration.Id).LastOrDefault();
            var warnings = new List<ContextWarning>();
            IReadOnlyList<RawFileChange> changes = [];
            if (latest is null)
            {
                warnings.Add(new ContextWarning("no_iterations", "warning", "The pull request has no iterations, so no changes could be read.", null));
            }
            else
            {
                changes = await client.GetPullRequestIterationChangesAsync(pullRequest, latest.Id, null, cancellationToken);
            }

            var included = new List<FileChangeContext>();
            var excluded = new List<FileChangeContext>();
            var totalCharacters = 0;
            var truncatedCharacters = 0;
            var fileLimitReached = false;
            var totalLimitReached = false;
            // The checks run in a fixed order. Classifier exclusion comes first, so filtered files
            // never use up the file limit. The file count and the total budget come next, and
            // content is fetched only after them, so files past a limit cost no fetch.
            foreach (var change in changes)
            {
                var classification = _classifier.Classify(change.Path, change.ChangeType ?? "", change.Metadata);
                var decision = _classifier.ShouldExclude(classification, change, limits);
                if (decision.ShouldExclude)
                {
                    excluded.Add(Excluded(change, classification, decision.Reason, decision.Detail));
                    continue;
                }

                // MaxFiles counts only included files: with MaxFiles 2 and reviewable files a, b
                // and c, file c is excluded here.
                if (included.Count >= limits.MaxFiles)
                {
                    fileLimitReached = true;
                    excluded.Add(Excluded(change, classification, FileExclusionReason.OversizedTotalContext, $"The file limit of {limits.MaxFiles} files was reached."));
                    continue;
                }

                // Once one file has overflowed the budget, every later file is excluded, even one
                // small enough to fit.
                if (totalLimitReached)
                {
                    excluded.Add(Excluded(change, classification, FileExclusionReason.OversizedTotalContext, $"The total context limit of {limits.MaxTotalContextCharacters:n0} characters was reached."));
                    continue;
                }

                var (mode, content, unavailableReason) = await ReadContentAsync(client, pullRequest, change, cancellationToken);
                // A file whose content cannot be read is both warned about and listed as excluded,
                // and it uses no budget.
                if (unavailableReason is not null)
                {
                    warnings.Add(new ContextWarning("content_unavailable", "warning", $"{change.Path}: {unavailableReason}", change.Path));
                    excluded.Add(Excluded(change, classification, FileExclusionReason.ContentUnavailable, unavailableReason));
                    continue;
                }

                var wasTruncated = false;
                string? truncationReason = null;
                // Cutting happens before the budget check, so a file counts against the total at
                // its cut length. Example: per-file limit 1,000 and content of 2,500 characters:
                // 1,500 go to truncatedCharacters and 1,000 remain.
                if (content is not null && content.Length > limits.MaxCharactersPerFile)
                {
                    truncationReason = $"Cut to the first {limits.MaxCharactersPerFile:n0} of {content.Length:n0} characters (per-file limit).";
                    truncatedCharacters += content.Length - limits.MaxCharactersPerFile;
                    content = content[..limits.MaxCharactersPerFile];
                    wasTruncated = true;
                    warnings.Add(new ContextWarning("file_truncated", "info", $"{change.Path}: {truncationReason}", change.Path));
                }

                var length = content?.Length ?? 0;
                // Example: total limit 10,000 with 9,500 used; a 1,000-character file makes
                // 10,500, so it is excluded with CharacterCount 1,000 and ends inclusion for every
                // later file.
                if (totalCharacters + length > limits.MaxTotalContextCharacters)
                {
                    totalLimitReached = true;
                    excluded.Add(Excluded(change, classification, FileExclusionReason.OversizedTotalContext, $"The total context limit of {limits.MaxTotalContextCharacters:n0} characters was reached.") with { CharacterCount = length });
                    continue;
                }

                totalCharacters += length;
                included.Add(new FileChangeContext(
                    change.Path, change.OriginalPath ?? change.Path, change.ChangeType ?? "", classification, mode, content,
                    change.Additions, change.Deletions, length, true, null, null, wasTruncated, truncationReason));
            }

            // The limit warnings are added after the loop, so each appears at most once however
            // many files it hit.
            if (fileLimitReached)
            {
                warnings.Add(new ContextWarning("file_limit_reached", "warning", $"Only the first {limits.MaxFiles} reviewable files are included.", null));
            }

            if (totalLimitReached)
            {
                warnings.Add(new ContextWarning("total_context_limit", "warning", $"The total context limit of {limits.MaxTotalContextCharacters:n0} characters was reached; later files are excluded.", null));
            }

            // A sum is null only when no change reports a count; in a mix of known and unknown
            // counts, the unknown ones add zero.
            var additions = changes.Any(change => change.Additions is not null) ? changes.Sum(change => change.Additions ?? 0) : (int?)null;
            var deletions = changes.Any(change => change.Deletions is not null) ? changes.Sum(change => change.Deletions ?? 0) : (int?)null;
            // The excluded-character figure adds the cut-off part of truncated files to each
            // excluded file's CharacterCount. That count is the cut length for a file that
            // overflowed the total, and otherwise the inline diff length or else the metadata
            // size. The size label is taken from all changes, not only the included ones.
            var metrics = new ReviewContextMetrics(
                changes.Count,
                included.Count,
                excluded.Count,
                commits.Count,
                iterations.Count,
                totalCharacters,
                truncatedCharacters + excluded.Sum(file => file.CharacterCount ?? 0),
                additions,
                deletions,
                included.Any(file => file.WasTruncated),
                totalLimitReached || fileLimitReached,
                SizeLabel(changes.Count));
            var context = new PullRequestReviewContext(
                details, commits, iterations, latest?.Id, null, included, excluded, metrics, warnings, DateTimeOffset.UtcNow);
            return new ReviewContextBuildResult(true, context, warnings, null);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Review context for pull request {PullRequestId} could not be built.", pullRequest.PullRequestId);
            return new ReviewContextBuildResult(false, null, [], $"Could not read the pull request from {pullRequest.Source}: {ex.Message}");
        }
    }

    /// <summary>
    /// A non-empty inline diff from the change wins and needs no extra call. Otherwise the client
    /// fetches the content, and an unavailable answer always gets a reason, so the caller can
    /// detect failure by a non-null reason alone.
    /// </summary>
    private static async Task<(FileContentMode Mode, string? Content, string? UnavailableReason)> ReadContentAsync(
        IPullRequestContextClient client, PullRequestRef pullRequest, RawFileChange change, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(change.InlineContentOrDiff))
        {
            return (FileContentMode.Diff, change.InlineContentOrDiff, null);
        }

        var fetched = await client.TryGetFileContentAsync(pullRequest, change, cancellationToken);
        return fetched.IsAvailable
            ? (fetched.Mode, fetched.Content, null)
            : (FileContentMode.Unavailable, null, fetched.UnavailableReason ?? "The source did not return the file content.");
    }

    /// <summary>
    /// Excluded entries carry no content, MetadataOnly mode and no truncation. Their character
    /// count is the inline diff length if there is one, else the size from the metadata.
    /// </summary>
    private static FileChangeContext Excluded(RawFileChange change, FileChangeClassification classification, FileExclusionReason? reason, string? detail) => new(
        change.Path, change.OriginalPath ?? change.Path, change.ChangeType ?? "", classification, FileContentMode.MetadataOnly, null,
        change.Additions, change.Deletions, change.InlineContentOrDiff?.Length ?? (int?)change.Metadata.Size, false, reason, detail, false, null);

    // Same buckets as the pull request list: up to 5 files Small, up to 15 Medium, else Large.
    private static string SizeLabel(int fileCount) => fileCount switch { <= 5 => "Small", <= 15 => "Medium", _ => "Large" };
}
