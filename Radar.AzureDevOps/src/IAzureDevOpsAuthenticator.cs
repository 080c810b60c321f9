/*
 * Turns a personal access token into an Authorization header value.
 */
using System.Net.Http.Headers;

namespace Radar.AzureDevOps;

public interface IAzureDevOpsAuthenticator
{
    AuthenticationHeaderValue CreateHeader(string personalAccessToken);
}
