/*
 * Checks and tidies connection settings before use. Organization URLs must be absolute HTTPS and
 * lose their query and trailing slash, branch names move between full and short ref forms, and
 * free-text lists are cleaned. ValidateSettings returns the first failing rule as a coded error,
 * or null when all checks pass. Only the missing-token error is flagged as an authentication
 * error.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.AzureDevOps;

public static class AzureDevOpsNormalization
{
    public static Uri NormalizeOrganizationUrl(string organizationUrl)
    {
        if (!Uri.TryCreate(organizationUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Azure DevOps organization URL must be an absolute HTTPS URL.");
        // GetLeftPart(Path) drops the query and fragment, and trimming the final slash makes a URL
        // with or without it normalize to the same value.
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    }

    public static string NormalizeBranchRef(string branch)
    {
        var value = branch.Trim();
        // The prefix check ignores case, so an already-full ref keeps its casing; "main" becomes
        // "refs/heads/main".
        return value.StartsWith("refs/heads/", StringComparison.OrdinalIgnoreCase) ? value : "refs/heads/" + value;
    }

    /// <summary>
    /// Strips the prefix only when present, leaving other refs untouched; unlike NormalizeBranchRef
    /// it does not trim the input.
    /// </summary>
    public static string ShortBranchName(string branch) => branch.StartsWith("refs/heads/", StringComparison.OrdinalIgnoreCase) ? branch["refs/heads/".Length..] : branch;
    /// <summary>
    /// Null gives an empty list, blanks are dropped, values are trimmed, case-only duplicates
    /// collapse to the first seen, and the result is sorted ignoring case.
    /// </summary>
    public static IReadOnlyList<string> NormalizeList(IEnumerable<string>? values) => values?.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList() ?? [];

    public static PullRequestRefreshError? ValidateSettings(AzureDevOpsSettings settings, string? pat)
    {
        // Rules run in order and stop at the first failure, so only one error shows at a time; 001
        // and 003 share a message.
        if (string.IsNullOrWhiteSpace(settings.OrganizationUrl)) return Error("ADO-VAL-001", "Azure DevOps configuration is incomplete. Add organisation, project, repository scope and PAT in Settings → Connections.");
        if (!Uri.TryCreate(settings.OrganizationUrl, UriKind.Absolute, out var orgUri) || orgUri.Scheme != Uri.UriSchemeHttps) return Error("ADO-VAL-002", "Organization URL must be an absolute HTTPS URL.");
        if (string.IsNullOrWhiteSpace(settings.Project)) return Error("ADO-VAL-003", "Azure DevOps configuration is incomplete. Add organisation, project, repository scope and PAT in Settings → Connections.");
        if (string.IsNullOrWhiteSpace(pat)) return Error("ADO-VAL-004", "Azure DevOps PAT is missing. Add it in Settings → Connections.", true);
        if (settings.ReviewerMode == ReviewerMode.AssignedToMe && string.IsNullOrWhiteSpace(settings.ReviewerDisplayNameOrEmail)) return Error("ADO-VAL-005", "Reviewer display name or email is required when reviewer mode is assigned to me.");
        if (settings.ReviewerMode == ReviewerMode.AssignedToTeam && string.IsNullOrWhiteSpace(settings.TeamName)) return Error("ADO-VAL-006", "Team name is required when reviewer mode is assigned to team.");
        // Both bounds are inclusive, so 1 and 250 pass while 0 and 251 fail.
        if (settings.PageSize is < 1 or > 250) return Error("ADO-VAL-007", "Page size must be between 1 and 250.");
        if (settings.RequestTimeoutSeconds is < 5 or > 300) return Error("ADO-VAL-008", "Request timeout seconds must be between 5 and 300.");
        return null;
    }

    private static PullRequestRefreshError Error(string code, string userMessage, bool isAuthentication = false) => new(code, userMessage, null, isAuthentication: isAuthentication);
}
