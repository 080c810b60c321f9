/*
 * Reduces one user's reviews to a single vote, matching the login without regard to case and
 * letting later entries in list order override earlier ones.
 */
using Radar.Domain.PullRequests;

namespace Radar.GitHub;

public sealed record GitHubReview(
    string AuthorLogin,
    string? State);

public static class GitHubReviewVotes
{
    public static MyReviewVote? Resolve(IReadOnlyList<GitHubReview> reviews, string login)
    {
        MyReviewVote? latest = null;
        var hasReviewNotice = false;

        foreach (var review in reviews.Where(
                     r => string.Equals(r.AuthorLogin, login, StringComparison.OrdinalIgnoreCase)))
        {
            // States are upper-cased before matching, and a null or unknown state changes nothing.
            switch (review.State?.ToUpperInvariant())
            {
                case "APPROVED":
                    latest = MyReviewVote.Approved;
                    break;
                case "CHANGES_REQUESTED":
                    latest = MyReviewVote.Rejected;
                    break;
                case "DISMISSED":
                    // A dismissal clears any earlier vote but records a notice, while a comment
                    // keeps the vote, so APPROVED then COMMENTED stays Approved.
                    latest = null;
                    hasReviewNotice = true;
                    break;
                case "COMMENTED":
                    hasReviewNotice = true;
                    break;
            }
        }

        if (latest is not null)
        {
            return latest;
        }

        // With no vote, a comment or dismissal gives UnreviewedWithNotice, and no matching reviews
        // give null.
        return hasReviewNotice ? MyReviewVote.UnreviewedWithNotice : null;
    }
}
