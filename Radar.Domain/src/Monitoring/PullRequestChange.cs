/*
 * Pairs a pull request summary with its change kind.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Monitoring;

public sealed record PullRequestChange(PullRequestSummary PullRequest, PullRequestChangeKind Kind);
