/*
 * Holds a filter for collecting open review requests as one immutable record; every parameter is
 * optional and defaults to null or false, so callers set only what they need.
 */
using Radar.Domain.Settings;

namespace Radar.Domain.PullRequests;

/// <summary>
/// Record equality compares all thirteen values, so two queries built with the same criteria are
/// equal.
/// </summary>
public sealed record PullRequestQuery(
    string? RepositoryName = null,
    string? TargetBranch = null,
    string? Author = null,
    string? SourceBranch = null,
    ReviewerMode? ReviewerMode = null,
    string? ReviewerDisplayNameOrEmail = null,
    string? TeamName = null,
    int? MinAgeDays = null,
    int? MaxAgeDays = null,
    PullRequestSizeBucket? Size = null,
    bool ForceRefresh = false,
    PullRequestProviderSource? Source = null,
    string? SourceProviderName = null);
