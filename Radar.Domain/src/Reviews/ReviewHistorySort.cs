/*
 * Sort orders for review history; NewestFirst is the default value.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public enum ReviewHistorySort
{
    NewestFirst,
    OldestFirst,
    RepositoryThenNewest,
    PullRequestThenNewest,
    ProviderThenNewest,
    ProfileThenNewest
}
