/*
 * Converts fetched pull requests and reviewers into dashboard summaries. ToSummary builds the host
 * label from the normalized organization URL, makes a web link when none came back, shortens
 * branch refs, maps each reviewer, and estimates size from the changed-file count. It also fills
 * the caller's own vote through MyVote when an identity id is given.
 */
using Radar.Domain.PullRequests;

namespace Radar.AzureDevOps;

public static class AzureDevOpsMapper
{
    /// <summary>
    /// Maps an Azure DevOps pull request into a <see cref="PullRequestSummary"/>.
    /// <paramref name="myIdentityId"/> is optional; pass the resolved identity ID
    /// when you need <see cref="PullRequestSummary.MyVote"/> filled in.
    /// </summary>
    public static PullRequestSummary ToSummary(AzureDevOpsPullRequest pr, AzureDevOpsConnectionSettings connection, string? myIdentityId = null)
    {
        // The host label is the last path segment of the normalized URL, so an organization path
        // ending in "myorg" gives "myorg".
        var host = AzureDevOpsNormalization.NormalizeOrganizationUrl(connection.OrganizationUrl).Segments.Last().Trim('/');
        // The fallback link escapes the project and repository names but uses the organization URL
        // as given, minus any trailing slash.
        var webUrl = !string.IsNullOrWhiteSpace(pr.WebUrl) ? pr.WebUrl : $"{connection.OrganizationUrl.TrimEnd('/')}/{Uri.EscapeDataString(connection.Project)}/_git/{Uri.EscapeDataString(pr.RepositoryName)}/pullrequest/{pr.PullRequestId}";
        return new PullRequestSummary(
            host, connection.Project, pr.RepositoryId, pr.RepositoryName, pr.PullRequestId, pr.Title,
            pr.CreatedBy.DisplayName ?? "Unknown author", pr.CreatedBy.UniqueName,
            AzureDevOpsNormalization.ShortBranchName(pr.SourceRefName), AzureDevOpsNormalization.ShortBranchName(pr.TargetRefName),
            pr.CreationDate, pr.ClosedDate, pr.Reviewers.Select(ToReviewerSummary).ToList(), pr.ChangedFileCount,
            SizeFromChangedFiles(pr.ChangedFileCount), pr.Status, webUrl, PullRequestProviderSource.AzureDevOps, pr.Description,
            null, null, "Azure DevOps", host, null, null,
            pr.LastMergeSourceCommitId,
            pr.IsDraft,
            MyVote(pr.Reviewers, myIdentityId));
    }

    /// <summary>
    /// Resolves the <see cref="MyReviewVote"/> for the given identity ID from a
    /// reviewer list. Returns <c>null</c> when <paramref name="myIdentityId"/> is
    /// empty, the reviewer is not in the list or has not cast a known vote.
    /// </summary>
    public static MyReviewVote? MyVote(IReadOnlyList<AzureDevOpsReviewer> reviewers, string? myIdentityId)
    {
        if (string.IsNullOrWhiteSpace(myIdentityId)) return null;
        // The id match ignores case, and if an id appears twice the first entry wins.
        var me = reviewers.FirstOrDefault(reviewer => string.Equals(reviewer.Id, myIdentityId, StringComparison.OrdinalIgnoreCase));
        // Zero and any unlisted value give null, so a reviewer who has not voted looks the same as
        // one not in the list.
        return me?.Vote switch
        {
            10 => MyReviewVote.Approved,
            5 => MyReviewVote.ApprovedWithSuggestions,
            -5 => MyReviewVote.WaitingForAuthor,
            -10 => MyReviewVote.Rejected,
            _ => null,
        };
    }

    public static ReviewerSummary ToReviewerSummary(AzureDevOpsReviewer reviewer) => new(reviewer.DisplayName ?? reviewer.UniqueName ?? "Unknown reviewer", reviewer.UniqueName, reviewer.Id, VoteDescription(reviewer.Vote), reviewer.IsRequired, reviewer.IsContainer);
    public static string VoteDescription(int vote) => vote switch { 10 => "Approved", 5 => "Approved with suggestions", 0 => "No vote", -5 => "Waiting for author", -10 => "Rejected", _ => "No vote" };
    /// <summary>
    /// The limits are inclusive: 5 files is Small, 6 to 15 is Medium, 16 or more is Large, and a
    /// missing count gives Unknown.
    /// </summary>
    private static string SizeFromChangedFiles(int? changedFileCount) => changedFileCount switch { null => "Unknown", <= 5 => "Small", <= 15 => "Medium", _ => "Large" };
}
