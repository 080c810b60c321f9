/*
 * Grades how a finding's context was established; Verified is the default value.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public enum ReviewFindingContextStatus
{
    Verified,
    Approximate,
    SummaryOnly,
    MetadataOnly,
    Unavailable,
    Ambiguous,
    UnknownFile
}
