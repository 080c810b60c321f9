/*
 * Reads enabled repositories, open pull requests and the signed-in user id from the Azure DevOps
 * REST API. Each public read goes the same way: CreateRequest builds an authenticated GET,
 * SendAsync sends it under a per-request timeout, and EnsureSuccessAsync turns failed statuses and
 * sign-in pages into exceptions before any JSON is read. GetOpenPullRequestsAsync runs up to four
 * repositories at a time and merges the results. A repository's non-authentication HTTP failure
 * becomes a warning, and other exceptions propagate. MapException turns the exceptions these paths
 * raise into PullRequestRefreshError values, and TestConnectionAsync uses it to return a failed
 * result instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Radar.Domain.Http;
using Radar.Domain.PullRequests;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsPullRequestClient : IAzureDevOpsPullRequestClient
{
    /// <summary>
    /// Web defaults bind the API's camelCase JSON to the DTO properties without case-sensitive name
    /// matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAzureDevOpsAuthenticator _authenticator;
    private readonly ILogger<AzureDevOpsPullRequestClient> _logger;

    public AzureDevOpsPullRequestClient(HttpClient httpClient, IAzureDevOpsAuthenticator authenticator, ILogger<AzureDevOpsPullRequestClient> logger)
    {
        _httpClient = httpClient;
        _authenticator = authenticator;
        _logger = logger;
    }

    /// <summary>
    /// The repository listing serves as the probe, and success reports how many enabled
    /// repositories it found. The filter only catches exceptions MapException recognises; any other
    /// exception leaves this method unchanged.
    /// </summary>
    public async Task<AzureDevOpsConnectionTestResult> TestConnectionAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            var repositories = await GetRepositoriesAsync(settings, cancellationToken);
            return new AzureDevOpsConnectionTestResult(true, repositories.Count);
        }
        catch (Exception ex) when (MapException(ex) is { } error)
        {
            return new AzureDevOpsConnectionTestResult(false, 0, error);
        }
    }

    public async Task<IReadOnlyList<AzureDevOpsRepository>> GetRepositoriesAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(settings, BuildUri(settings, "_apis/git/repositories"));
        using var response = await SendAsync(request, settings, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<RepositoryListResponse>(JsonOptions, cancellationToken);
        // A null payload or null Value gives an empty list. Entries missing an id or name are
        // dropped, a null IsDisabled counts as enabled, and disabled repositories are removed
        // before the case-insensitive sort by name.
        return payload?.Value?
            .Where(repo => !string.IsNullOrWhiteSpace(repo.Id) && !string.IsNullOrWhiteSpace(repo.Name))
            .Select(repo => new AzureDevOpsRepository(repo.Id!, repo.Name!, repo.IsDisabled.GetValueOrDefault()))
            .Where(repo => !repo.IsDisabled)
            .OrderBy(repo => repo.Name, StringComparer.OrdinalIgnoreCase)
            .ToList()
            ?? [];
    }

    public async Task<PagedResult<AzureDevOpsPullRequest>> GetOpenPullRequestsAsync(AzureDevOpsPullRequestQuery query, CancellationToken cancellationToken)
    {
        var warnings = new List<PullRequestRefreshWarning>();
        var pullRequests = new List<AzureDevOpsPullRequest>();
        // Caps concurrent repository fetches at four, so ten repositories run as at most four
        // requests at once.
        var gate = new SemaphoreSlim(4);

        try
        {
            // Every repository task starts at once and queues on the gate. If any task throws
            // something other than a non-authentication client error, WhenAll waits for the rest
            // and then rethrows, so partial results and warnings are discarded.
            await Task.WhenAll(query.Repositories.Select(async repository =>
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    var prs = await GetRepositoryPullRequestsAsync(query.Connection, repository, query.TargetBranches, cancellationToken);
                    // The lambdas run concurrently, and List is not thread-safe.
                    lock (pullRequests)
                        pullRequests.AddRange(prs);
                }
                catch (AzureDevOpsClientException ex) when (!ex.IsAuthenticationError)
                {
                    // Records the failure as a warning such as "ADO-404" tagged with the
                    // repository name, so one inaccessible repository does not fail the whole
                    // refresh.
                    lock (warnings)
                        warnings.Add(new PullRequestRefreshWarning($"ADO-{(int)ex.StatusCode}", ex.UserMessage, repository.Name));
                }
                finally
                {
                    // Releasing in finally keeps a failing repository from holding a slot.
                    // WaitAsync sits outside the try, so a cancelled wait never releases a slot it
                    // did not take.
                    gate.Release();
                }
            }));

            // Completion order varies between runs, so the merged list is sorted newest first
            // after all tasks finish.
            return new PagedResult<AzureDevOpsPullRequest>(pullRequests.OrderByDescending(pr => pr.CreationDate).ToList(), warnings);
        }
        finally
        {
            // Disposed only after WhenAll has completed, when no task still waits on or releases
            // the gate.
            gate.Dispose();
        }
    }

    public async Task<string?> GetAuthenticatedUserIdAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken)
    {
        // connectionData is an organisation-level endpoint, so this builds the URI directly
        // instead of through BuildUri, which would add the project segment and the api-version
        // query.
        var organizationUrl = AzureDevOpsNormalization.NormalizeOrganizationUrl(settings.OrganizationUrl).ToString().TrimEnd('/');
        using var request = CreateRequest(settings, new Uri(organizationUrl + "/_apis/connectionData"));
        using var response = await SendAsync(request, settings, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<ConnectionDataDto>(JsonOptions, cancellationToken);
        // Returns null when the payload or its authenticated user is missing.
        return payload?.AuthenticatedUser?.Id;
    }

    private async Task<IReadOnlyList<AzureDevOpsPullRequest>> GetRepositoryPullRequestsAsync(
        AzureDevOpsConnectionSettings settings,
        AzureDevOpsRepository repository,
        IReadOnlyList<string> targetBranches,
        CancellationToken cancellationToken)
    {
        // Only one target branch is filtered per request (searchCriteria.targetRefName).
        // With a single branch we filter server-side; with zero or several we fetch all
        // open PRs and filter client-side (for zero branches no filter applies). Both
        // comparisons use NormalizeBranchRef, so they see identical refs ("main" or
        // "refs/heads/main" in -> refs/heads/main). The continuation-token loop below
        // handles pagination per repository.
        var query = new Dictionary<string, string?>
        {
            ["searchCriteria.status"] = "active",
            ["$top"] = settings.PageSize.ToString()
        };
        if (targetBranches.Count == 1)
            query["searchCriteria.targetRefName"] = AzureDevOpsNormalization.NormalizeBranchRef(targetBranches[0]);

        // The repository id is escaped because it becomes a path segment.
        var path = $"_apis/git/repositories/{Uri.EscapeDataString(repository.Id)}/pullrequests";
        var results = new List<AzureDevOpsPullRequest>();
        string? continuationToken = null;

        do
        {
            // On the first pass the token is null, and BuildUri drops blank values, so the first
            // request carries no continuationToken parameter.
            query["continuationToken"] = continuationToken;
            using var request = CreateRequest(settings, BuildUri(settings, path, query));
            using var response = await SendAsync(request, settings, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);

            var payload = await response.Content.ReadFromJsonAsync<PullRequestListResponse>(JsonOptions, cancellationToken);
            if (payload?.Value is not null)
            {
                results.AddRange(payload.Value.Select(dto => ToPullRequest(dto, repository)));
            }

            // The loop ends once the response has no continuation header or its value is blank.
            continuationToken = GetContinuationToken(response);
        }
        while (!string.IsNullOrWhiteSpace(continuationToken));

        return results
            .Where(pr => targetBranches.Count == 0 || targetBranches.Select(AzureDevOpsNormalization.NormalizeBranchRef).Contains(pr.TargetRefName, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private static string? GetContinuationToken(HttpResponseMessage response)
    {
        // Returns the first value of the continuation header, or null when the header is absent.
        return response.Headers.TryGetValues("x-ms-continuationtoken", out var values) ? values.FirstOrDefault() : null;
    }

    /// <summary>
    /// Prefers the repository embedded in the DTO when it has both an id and a name, and otherwise
    /// uses the repository being queried. Missing fields get fixed fallbacks: "(untitled)" for the
    /// title, empty refs and web URL, "active" for the status, and an empty reviewer list. Null
    /// reviewer flags become false, and ChangedFileCount is always null here.
    /// </summary>
    internal static AzureDevOpsPullRequest ToPullRequest(PullRequestDto dto, AzureDevOpsRepository repository)
    {
        var repositoryRef = dto.Repository is { Id: not null, Name: not null }
            ? new AzureDevOpsRepository(dto.Repository.Id, dto.Repository.Name)
            : repository;

        return new AzureDevOpsPullRequest(
            repositoryRef.Id,
            repositoryRef.Name,
            dto.PullRequestId,
            dto.Title ?? "(untitled)",
            dto.Description,
            new IdentityRef(dto.CreatedBy?.DisplayName, dto.CreatedBy?.UniqueName, dto.CreatedBy?.Id),
            dto.SourceRefName ?? string.Empty,
            dto.TargetRefName ?? string.Empty,
            dto.CreationDate,
            dto.ClosedDate,
            dto.Status ?? "active",
            dto.Reviewers?.Select(reviewer => new AzureDevOpsReviewer(
                reviewer.DisplayName,
                reviewer.UniqueName,
                reviewer.Id,
                reviewer.Vote,
                reviewer.IsRequired.GetValueOrDefault(),
                reviewer.IsContainer.GetValueOrDefault())).ToList() ?? [],
            ChangedFileCount: null,
            WebUrl: dto.Links?.Web?.Href ?? "",
            IsDraft: dto.IsDraft,
            LastMergeSourceCommitId: dto.LastMergeSourceCommit?.CommitId);
    }

    private HttpRequestMessage CreateRequest(AzureDevOpsConnectionSettings settings, Uri uri)
    {
        // Every request is a GET with an Authorization header built from the PAT. The caller owns
        // the returned message and disposes it.
        var request = new HttpRequestMessage(HttpMethod.Get, uri)
        {
            Headers = { Authorization = _authenticator.CreateHeader(settings.PersonalAccessToken) }
        };
        request.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken)
    {
        // With RequestTimeoutSeconds of 30, the timeout token fires after 30 seconds. The linked
        // token cancels the send when either the caller or the timeout cancels.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(settings.RequestTimeoutSeconds));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        try
        {
            // With the default completion option, HttpClient buffers the body inside this call, so
            // the timeout also covers reading it.
            return await _httpClient.SendAsync(request, linked.Token);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // If the caller has not cancelled, the cancellation came from a timeout and is
            // rethrown as TimeoutException. Caller cancellation still surfaces as
            // TaskCanceledException.
            throw new TimeoutException("Azure DevOps request timed out.", ex);
        }
    }

    internal static Uri BuildUri(AzureDevOpsConnectionSettings settings, string path, IReadOnlyDictionary<string, string?>? query = null)
    {
        var organizationUrl = AzureDevOpsNormalization.NormalizeOrganizationUrl(settings.OrganizationUrl).ToString().TrimEnd('/');
        // Trailing slashes are trimmed before the project is appended, so an organisation URL
        // ending in "/org/" gives ".../org/My%20Project/_apis/..." for project "My Project".
        var builder = new UriBuilder($"{organizationUrl}/{Uri.EscapeDataString(settings.Project)}/{path}");

        var pairs = new List<string>
        {
            "api-version=7.1"
        };

        if (query is not null)
        {
            // Pairs with blank values are skipped, and keys and values are escaped. For example,
            // $top=50 with a null continuationToken adds only "%24top=50" after api-version.
            pairs.AddRange(query
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value!)));
        }

        // Assigning Query without a leading "?" is fine, because UriBuilder adds the separator.
        builder.Query = string.Join("&", pairs);
        return builder.Uri;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            // A 2xx sign-in HTML page would otherwise reach the JSON reader, so it is raised as an
            // authentication failure here.
            if (AzureDevOpsSignInResponse.IsSignInPage(response))
            {
                _logger.LogWarning("Azure DevOps returned a sign-in page (status {StatusCode}); treating as an authentication failure.", (int)response.StatusCode);
                throw AzureDevOpsSignInResponse.CreateException(response);
            }

            return;
        }

        // Only the status is logged, and the raw body travels inside the exception as technical
        // detail.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogWarning("Azure DevOps request failed with status {StatusCode}.", (int)response.StatusCode);

        throw new AzureDevOpsClientException(response.StatusCode, FriendlyMessage(response.StatusCode), body);
    }

    /// <summary>
    /// Maps a transport / parsing / HTTP exception from an Azure DevOps request into a sanitised
    /// <see cref="PullRequestRefreshError"/> fit to surface in the UI, or null for an exception this
    /// client does not recognise.
    /// </summary>
    public static PullRequestRefreshError? MapException(Exception ex)
    {
        // HTTP 429 and 503 are flagged transient. Network errors and timeouts are transient too,
        // but parse errors are not. A TaskCanceledException that bypassed SendAsync's conversion
        // is also reported as a timeout. Returning null lets callers' exception filters pass
        // unknown exceptions through.
        return ex switch
        {
            AzureDevOpsClientException clientException => new PullRequestRefreshError(
                $"ADO-{(int)clientException.StatusCode}",
                clientException.UserMessage,
                clientException.TechnicalMessage,
                clientException.IsAuthenticationError,
                clientException.IsPermissionError,
                clientException.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable),
            HttpRequestException => new PullRequestRefreshError("ADO-NETWORK", "Diffsift could not reach Azure DevOps. Check the organisation URL and network connection.", ex.Message, isTransient: true),
            TimeoutException => new PullRequestRefreshError("ADO-TIMEOUT", "Azure DevOps request timed out. Try again or increase the timeout in Settings → Connections.", ex.Message, isTransient: true),
            TaskCanceledException => new PullRequestRefreshError("ADO-TIMEOUT", "Azure DevOps request timed out. Try again or increase the timeout in Settings → Connections.", ex.Message, isTransient: true),
            JsonException => new PullRequestRefreshError("ADO-JSON", "Azure DevOps returned a response Diffsift could not parse. Check the organisation URL in Settings → Connections; the application log has the full response details.", ex.Message, isTransient: false),
            _ => null
        };
    }

    internal static string FriendlyMessage(HttpStatusCode statusCode)
    {
        // 401 and 403 get distinct PAT guidance, 429 and 503 share a retry message, and every
        // other status gets the generic text.
        return statusCode switch
        {
            HttpStatusCode.Unauthorized => "Azure DevOps rejected the PAT. Check that it has not expired and has Code read access.",
            HttpStatusCode.Forbidden => "The PAT does not have permission to access this project or repository.",
            HttpStatusCode.NotFound => "The Azure DevOps project or repository could not be found.",
            HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => "Azure DevOps is temporarily unavailable or throttling requests. Try again.",
            _ => "Azure DevOps request failed."
        };
    }
}
