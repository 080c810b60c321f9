/*
 * Independent flags recording which pull-request features a source-control integration offers,
 * plus free-text notes.
 */
namespace Radar.Domain.Settings;

public sealed record SourceControlCapabilities(
    bool SupportsPullRequestDiscovery,
    bool SupportsContextFetching,
    bool SupportsPatchDiffs,
    bool SupportsReviewerStatus,
    bool SupportsBuildStatus,
    bool SupportsExistingComments,
    bool SupportsOpenInBrowser,
    bool SupportsCommentPosting,
    IReadOnlyList<string> Notes);
