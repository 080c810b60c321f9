/*
 * Vote values that InboxItem carries as MyVote, null when absent.
 */
namespace Radar.Domain.PullRequests;

public enum MyReviewVote
{
    Approved,
    ApprovedWithSuggestions,
    WaitingForAuthor,
    ChangesRequested,
    Rejected,
    Commented,
    UnreviewedWithNotice
}
