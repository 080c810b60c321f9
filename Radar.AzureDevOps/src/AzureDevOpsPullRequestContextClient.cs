/*
 * Reads the review context of one pull request: its details, iterations (and the commits they
 * list), the changes of an iteration, and each changed file as a unified diff built from the item
 * content at the iteration's base and head commits. Every call is a read.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsPullRequestContextClient : IAzureDevOpsPullRequestContextClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAzureDevOpsAuthenticator _authenticator;
    private readonly ISettingsService _settingsService;
    private readonly ISecretStore _secretStore;

    // Head commit -> base commit of the iteration changes read last, so file content is compared
    // with the same base the change list was made against.
    private readonly ConcurrentDictionary<string, string?> _baseCommits = new(StringComparer.OrdinalIgnoreCase);

    public AzureDevOpsPullRequestContextClient(HttpClient httpClient, IAzureDevOpsAuthenticator authenticator, ISettingsService settingsService, ISecretStore secretStore)
    {
        _httpClient = httpClient;
        _authenticator = authenticator;
        _settingsService = settingsService;
        _secretStore = secretStore;
    }

    /// <summary>
    /// Maps the reply through the shared pull-request mapper. The repository is built from the
    /// reference, so the repository ID and name come from the caller. The web URL prefers the
    /// reply's link, then the reference's, then one built from the connection. Branch names are
    /// shortened before they are returned.
    /// </summary>
    public async Task<PullRequestDetails> GetPullRequestDetailsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
    {
        var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
        // An empty body becomes a JsonException, so callers see a failure instead of a null.
        var dto = await GetJsonAsync<PullRequestDto>(connection, AzureDevOpsRest.PullRequestUri(connection, pullRequest, $"pullRequests/{pullRequest.PullRequestId}"), cancellationToken)
            ?? throw new JsonException("Azure DevOps returned an empty pull request.");
        var pr = AzureDevOpsPullRequestClient.ToPullRequest(dto, new AzureDevOpsRepository(pullRequest.RepositoryId, pullRequest.RepositoryName));
        var webUrl = dto.Links?.Web?.Href ?? pullRequest.WebUrl
            ?? $"{connection.OrganizationUrl.TrimEnd('/')}/{Uri.EscapeDataString(connection.Project)}/_git/{Uri.EscapeDataString(pr.RepositoryName)}/pullrequest/{pullRequest.PullRequestId}";

        return new PullRequestDetails(
            pullRequest, pr.Title, pr.Description, pr.CreatedBy.DisplayName,
            AzureDevOpsNormalization.ShortBranchName(pr.SourceRefName), AzureDevOpsNormalization.ShortBranchName(pr.TargetRefName),
            pr.CreationDate, pr.ClosedDate, pr.Status, dto.MergeStatus, webUrl, true, pr.Reviewers.Select(AzureDevOpsMapper.ToReviewerSummary).ToList());
    }

    /// <summary>
    /// Flattens commits across iterations in ID order. An iteration that lists no commits
    /// contributes its source commit instead. Null IDs are dropped and duplicates removed ignoring
    /// case, keeping the first. The short form is the first eight characters: "a1b2c3d4e5" gives
    /// "a1b2c3d4", while a six-character ID stays whole.
    /// </summary>
    public async Task<IReadOnlyList<CommitSummary>> GetPullRequestCommitsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
    {
        var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
        var iterations = await GetIterationDtosAsync(connection, pullRequest, cancellationToken);
        return iterations
            .SelectMany(iteration => iteration.Commits is { Count: > 0 } commits ? commits.Select(commit => commit.CommitId) : [iteration.SourceRefCommit?.CommitId])
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => new CommitSummary(id, id.Length <= 8 ? id : id[..8], null, null, null, null))
            .ToList();
    }

    /// <summary>
    /// Missing descriptions, reasons and commit IDs become empty strings, and a missing commit list
    /// becomes empty. Only CreatedDate can stay null in the summaries.
    /// </summary>
    public async Task<IReadOnlyList<PullRequestIterationSummary>> GetPullRequestIterationsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
    {
        var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
        var iterations = await GetIterationDtosAsync(connection, pullRequest, cancellationToken);
        return iterations
            .Select(iteration => new PullRequestIterationSummary(
                iteration.Id, iteration.Description ?? "", iteration.Reason ?? "", iteration.CreatedDate,
                iteration.SourceRefCommit?.CommitId ?? "", iteration.TargetRefCommit?.CommitId ?? "",
                iteration.Commits?.Select(commit => commit.CommitId).OfType<string>().ToList() ?? []))
            .ToList();
    }

    /// <summary>
    /// Before paging, it records the base commit to diff this iteration's head against. That is the
    /// compared iteration's source commit when compareToIterationId is given, otherwise the merge
    /// base or target commit. TryGetFileContentAsync reads it back by the change's commit ID.
    /// </summary>
    public async Task<IReadOnlyList<RawFileChange>> GetPullRequestIterationChangesAsync(PullRequestRef pullRequest, int iterationId, int? compareToIterationId, CancellationToken cancellationToken)
    {
        var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
        var iterations = await GetIterationDtosAsync(connection, pullRequest, cancellationToken);
        var iteration = iterations.FirstOrDefault(candidate => candidate.Id == iterationId);
        var headCommit = iteration?.SourceRefCommit?.CommitId;
        // An unknown iteration ID, or one without a source commit, records nothing. Content
        // fetches for its changes then look the iteration up again.
        if (headCommit is not null)
        {
            // If compareToIterationId names no listed iteration, the stored base is null. Content
            // fetches for non-added files then return whole current content instead of a diff.
            _baseCommits[headCommit] = compareToIterationId is { } compareTo
                ? iterations.FirstOrDefault(candidate => candidate.Id == compareTo)?.SourceRefCommit?.CommitId
                : BaseCommit(iteration!);
        }

        var changes = new List<RawFileChange>();
        var skip = 0;
        while (true)
        {
            // The page size comes from the connection settings. skip starts at 0 and follows the
            // service's NextSkip.
            var query = new Dictionary<string, string?> { ["$top"] = connection.PageSize.ToString(), ["$skip"] = skip.ToString(), ["$compareTo"] = compareToIterationId?.ToString() };
            var page = await GetJsonAsync<IterationChangesResponse>(connection, AzureDevOpsRest.PullRequestUri(connection, pullRequest, $"pullRequests/{pullRequest.PullRequestId}/iterations/{iterationId}/changes", query), cancellationToken);
            var entries = page?.ChangeEntries ?? [];
            // The path prefers the item path, then the new path, then the original path, else an
            // empty string. Each change carries the iteration's head commit when known, so later
            // content fetches hit the stored base, and the item's own commit otherwise.
            changes.AddRange(entries.Select(entry => new RawFileChange(
                entry.ChangeId, entry.ChangeTrackingId,
                entry.Item?.Path ?? entry.NewPath ?? entry.OriginalPath ?? "",
                entry.OriginalPath, entry.ChangeType, entry.Item?.ObjectId,
                new FileContentMetadata(entry.Item?.ContentMetadata?.ContentType, entry.Item?.Size, entry.Item?.ContentMetadata?.IsBinary),
                entry.Item?.IsFolder ?? false,
                entry.Diff ?? entry.Patch, entry.Additions, entry.Deletions, entry.Item?.Url,
                headCommit ?? entry.Item?.CommitId)));
            // Stops on an empty page, a missing NextSkip, or one that does not advance. For
            // example, replies with nextSkip 100 and then 100 again stop after the second page
            // instead of looping.
            if (entries.Count == 0 || page?.NextSkip is not { } nextSkip || nextSkip <= skip) break;
            skip = nextSkip;
        }

        return changes;
    }

    /// <summary>
    /// Checks that need only the change metadata run first. Folders, any change type containing
    /// "delete" (case-insensitive) and files already flagged binary return without a request.
    /// </summary>
    public async Task<FileContentFetchResult> TryGetFileContentAsync(PullRequestRef pullRequest, RawFileChange change, CancellationToken cancellationToken)
    {
        if (change.IsFolder) return FileContentFetchResult.Unavailable("Folder changes have no content.");
        var changeType = change.ChangeType ?? "";
        if (changeType.Contains("delete", StringComparison.OrdinalIgnoreCase)) return FileContentFetchResult.Deleted();
        if (change.Metadata.IsBinary == true) return FileContentFetchResult.Unavailable("Binary file.");

        try
        {
            // Errors from here on, including the missing-PAT error while resolving the connection,
            // are caught below and returned as Unavailable.
            var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
            var headCommit = change.CommitId;
            // If the change has no commit or the cache has no entry for it, the iterations are
            // read again. The one whose source commit matches supplies head and base; otherwise
            // the highest-ID iteration does.
            if (headCommit is null || !_baseCommits.TryGetValue(headCommit, out var baseCommit))
            {
                var iterations = await GetIterationDtosAsync(connection, pullRequest, cancellationToken);
                var iteration = iterations.FirstOrDefault(candidate => headCommit is not null && string.Equals(candidate.SourceRefCommit?.CommitId, headCommit, StringComparison.OrdinalIgnoreCase))
                    ?? iterations.LastOrDefault();
                headCommit ??= iteration?.SourceRefCommit?.CommitId;
                baseCommit = iteration is null ? null : BaseCommit(iteration);
            }

            if (headCommit is null) return FileContentFetchResult.Unavailable("The pull request has no source commit.");
            var head = await GetItemContentAsync(connection, pullRequest, change.Path, headCommit, cancellationToken);
            if (head.IsBinary) return FileContentFetchResult.Unavailable("Binary file.");
            // GetItemContentAsync returns null content only for a 404. A found item yields at
            // least an empty string, so this means the file is missing at the head commit.
            if (head.Content is null) return FileContentFetchResult.Unavailable("The file was not found at the source commit.");

            var isAdd = changeType.Contains("add", StringComparison.OrdinalIgnoreCase);
            // A non-added file with no known base cannot be diffed, so its whole head content is
            // returned instead.
            if (!isAdd && baseCommit is null) return new FileContentFetchResult(true, FileContentMode.CurrentContent, head.Content, null, head.Content.Length);
            var basePath = string.IsNullOrWhiteSpace(change.OriginalPath) ? change.Path : change.OriginalPath;
            // Additions skip the base read. Renames read the base from OriginalPath. A base read
            // that 404s also gives null, and the old path is then passed as null to the diff.
            var baseContent = isAdd ? null : (await GetItemContentAsync(connection, pullRequest, basePath, baseCommit!, cancellationToken)).Content;

            // If the diff builder returns null, the full head content is returned as current
            // content.
            var diff = AzureDevOpsUnifiedDiff.Create(baseContent is null ? null : basePath, change.Path, baseContent ?? "", head.Content);
            return diff is null
                ? new FileContentFetchResult(true, FileContentMode.CurrentContent, head.Content, null, head.Content.Length)
                : new FileContentFetchResult(true, FileContentMode.Diff, diff, null, diff.Length);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates. Anything else becomes Unavailable
            // with the mapped user message, or the raw message when MapException returns null.
            return FileContentFetchResult.Unavailable(AzureDevOpsPullRequestClient.MapException(ex)?.UserMessage ?? ex.Message);
        }
    }

    /// <summary>
    /// Prefers the merge base and falls back to the target commit. Returns null when the iteration
    /// lists neither.
    /// </summary>
    private static string? BaseCommit(IterationDto iteration) => iteration.CommonRefCommit?.CommitId ?? iteration.TargetRefCommit?.CommitId;

    /// <summary>
    /// includeCommits brings each iteration's commit list in the same call. Sorting by ID makes
    /// LastOrDefault elsewhere mean the highest-ID iteration. An empty reply gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<IterationDto>> GetIterationDtosAsync(AzureDevOpsConnectionSettings connection, PullRequestRef pullRequest, CancellationToken cancellationToken)
    {
        var payload = await GetJsonAsync<IterationListResponse>(connection, AzureDevOpsRest.PullRequestUri(connection, pullRequest, $"pullRequests/{pullRequest.PullRequestId}/iterations", new Dictionary<string, string?> { ["includeCommits"] = "true" }), cancellationToken);
        return payload?.Value?.OrderBy(iteration => iteration.Id).ToList() ?? [];
    }

    /// <summary>
    /// Returns (null, false) on a 404, so a missing file can be told apart from an empty one. Other
    /// errors propagate to the caller. The body is read once as a string and deserialized twice:
    /// once for the metadata, once for the content field.
    /// </summary>
    private async Task<(string? Content, bool IsBinary)> GetItemContentAsync(AzureDevOpsConnectionSettings connection, PullRequestRef pullRequest, string path, string commitId, CancellationToken cancellationToken)
    {
        var query = new Dictionary<string, string?>
        {
            ["path"] = path, ["versionDescriptor.version"] = commitId, ["versionDescriptor.versionType"] = "commit",
            ["includeContent"] = "true", ["includeContentMetadata"] = "true", ["$format"] = "json"
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, AzureDevOpsRest.PullRequestUri(connection, pullRequest, "items", query));
            using var response = await AzureDevOpsRest.SendAsync(_httpClient, _authenticator, connection, request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var item = JsonSerializer.Deserialize<GitItemDto>(body, JsonOptions);
            // A found item without a content field reads as an empty string rather than null.
            return (JsonSerializer.Deserialize<GitItemContentDto>(body, JsonOptions)?.Content ?? "", item?.ContentMetadata?.IsBinary == true);
        }
        catch (AzureDevOpsClientException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return (null, false);
        }
    }

    /// <summary>
    /// SendAsync throws on an error status or a sign-in page. A JSON null body returns default,
    /// which callers must handle.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(AzureDevOpsConnectionSettings connection, Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await AzureDevOpsRest.SendAsync(_httpClient, _authenticator, connection, request, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }
}
