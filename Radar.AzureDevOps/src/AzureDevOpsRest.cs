/*
 * Shared plumbing for the clients that work on one pull request: the connection comes from the
 * pull request reference (falling back to the saved settings) plus the saved PAT, and every call
 * carries the PAT header, the user agent and the configured timeout, and fails with an
 * AzureDevOpsClientException on an error status or a sign-in page.
 */
using Radar.Domain.Http;
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.AzureDevOps;

internal static class AzureDevOpsRest
{
    public static async Task<AzureDevOpsConnectionSettings> ResolveConnectionAsync(
        PullRequestRef pullRequest, ISettingsService settingsService, ISecretStore secretStore, CancellationToken cancellationToken)
    {
        var settings = (await settingsService.LoadAsync(cancellationToken)).AzureDevOps;
        var pat = await secretStore.GetSecretAsync(SecretKeys.AzureDevOpsPersonalAccessToken, cancellationToken);
        if (string.IsNullOrWhiteSpace(pat)) throw new InvalidOperationException("Azure DevOps PAT is missing. Add it in Settings → Connections.");

        // A reference built from a summary may hold only the organization name, so the saved URL is used then.
        var organizationUrl = Uri.TryCreate(pullRequest.OrganizationUrl, UriKind.Absolute, out _) ? pullRequest.OrganizationUrl : settings.OrganizationUrl ?? "";
        var project = string.IsNullOrWhiteSpace(pullRequest.Project) ? settings.Project ?? "" : pullRequest.Project;
        return new AzureDevOpsConnectionSettings(AzureDevOpsNormalization.NormalizeOrganizationUrl(organizationUrl).ToString(), project, pat, settings.PageSize, settings.RequestTimeoutSeconds);
    }

    public static Uri PullRequestUri(AzureDevOpsConnectionSettings connection, PullRequestRef pullRequest, string path, IReadOnlyDictionary<string, string?>? query = null) =>
        AzureDevOpsPullRequestClient.BuildUri(connection, $"_apis/git/repositories/{Uri.EscapeDataString(pullRequest.RepositoryId)}/{path}", query);

    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient httpClient, IAzureDevOpsAuthenticator authenticator, AzureDevOpsConnectionSettings connection, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Authorization = authenticator.CreateHeader(connection.PersonalAccessToken);
        request.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);
        request.Headers.Accept.ParseAdd("application/json");

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(connection.RequestTimeoutSeconds));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request, linked.Token);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("Azure DevOps request timed out.", ex);
        }

        if (response.IsSuccessStatusCode && !AzureDevOpsSignInResponse.IsSignInPage(response)) return response;
        using (response)
        {
            if (response.IsSuccessStatusCode) throw AzureDevOpsSignInResponse.CreateException(response);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new AzureDevOpsClientException(response.StatusCode, AzureDevOpsPullRequestClient.FriendlyMessage(response.StatusCode), body);
        }
    }
}
