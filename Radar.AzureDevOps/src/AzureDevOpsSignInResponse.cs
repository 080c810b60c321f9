/*
 * A rejected or expired PAT can come back as a success status (often 203) carrying an HTML
 * sign-in page instead of JSON; this turns such a reply into an authentication failure.
 */
using System.Net;

namespace Radar.AzureDevOps;

internal static class AzureDevOpsSignInResponse
{
    public static bool IsSignInPage(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.NonAuthoritativeInformation
        || string.Equals(response.Content.Headers.ContentType?.MediaType, "text/html", StringComparison.OrdinalIgnoreCase);

    public static AzureDevOpsClientException CreateException(HttpResponseMessage response) =>
        new(HttpStatusCode.Unauthorized,
            AzureDevOpsPullRequestClient.FriendlyMessage(HttpStatusCode.Unauthorized),
            $"Azure DevOps returned a sign-in page (status {(int)response.StatusCode}) instead of JSON.");
}
