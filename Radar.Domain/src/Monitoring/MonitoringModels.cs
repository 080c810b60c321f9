/*
 * Enumerates monitoring states, kinds of pull request change, and how a pull request was closed.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Monitoring;

public enum MonitoringStatusKind
{
    NotConfigured,
    Live,
    Paused,
    Degraded,
    Stopped,
    Off
}

public enum PullRequestChangeKind
{
    Unchanged,
    New,
    Updated,
    Published
}

public enum PullRequestClosureKind
{
    Unknown,
    Merged,
    Closed
}
