/*
 * Holds the connection settings and the small result records passed between service calls and the
 * dashboard.
 */
using System.Text;
using Radar.Domain.PullRequests;

namespace Radar.AzureDevOps;

public sealed record AzureDevOpsConnectionSettings(string OrganizationUrl, string Project, string PersonalAccessToken, int PageSize, int RequestTimeoutSeconds)
{
    /// <summary>
    /// Replaces the record's generated member printing, so ToString shows the token only as "***",
    /// or as empty when none is set.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("OrganizationUrl = ").Append(OrganizationUrl);
        builder.Append(", Project = ").Append(Project);
        builder.Append(", PersonalAccessToken = ").Append(string.IsNullOrEmpty(PersonalAccessToken) ? "" : "***");
        builder.Append(", PageSize = ").Append(PageSize);
        builder.Append(", RequestTimeoutSeconds = ").Append(RequestTimeoutSeconds);
        return true;
    }
}

public sealed record AzureDevOpsConnectionTestResult(bool Succeeded, int RepositoryCount, PullRequestRefreshError? Error = null);
public sealed record AzureDevOpsRepository(string Id, string Name, bool IsDisabled = false);
