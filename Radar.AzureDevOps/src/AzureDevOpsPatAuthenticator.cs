/*
 * Turns a personal access token into a Basic authorization header, rejecting a blank token before
 * anything is encoded.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsPatAuthenticator : IAzureDevOpsAuthenticator
{
    public AuthenticationHeaderValue CreateHeader(string personalAccessToken)
    {
        if (string.IsNullOrWhiteSpace(personalAccessToken)) throw new InvalidOperationException("Azure DevOps PAT is missing.");
        // The user name is left empty, so the encoded pair is a colon followed by the token.
        var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(":" + personalAccessToken));
        return new AuthenticationHeaderValue("Basic", credentials);
    }
}
