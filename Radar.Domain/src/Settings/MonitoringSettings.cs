/*
 * Immutable monitoring configuration: a poll interval, repository rules and review and
 * notification flags, with a default instance and a per-repository lookup that decides whether
 * automatic review applies.
 */
namespace Radar.Domain.Settings;

public sealed record MonitoringSettings(
    bool Enabled,
    int PollIntervalMinutes,
    IReadOnlyList<MonitoringRepositoryRule> RepositoryRules,
    bool SkipDraftPullRequests,
    bool SkipExtraLargePullRequests,
    bool ReReviewOnPush,
    bool NotifyOnReviewReady,
    bool NotifyHighRiskOnly,
    bool MonitoringEnabled = false)
{
    /// <summary>
    /// Poll interval choices, in minutes.
    /// </summary>
    public static readonly IReadOnlyList<int> AllowedPollIntervalMinutes = new[] { 1, 5, 15, 30 };

    /// <summary>
    /// Starts with monitoring off, a 5-minute poll, no repository rules, drafts skipped, and
    /// re-review on push enabled.
    /// </summary>
    public static MonitoringSettings Default { get; } = new(
        Enabled: false,
        PollIntervalMinutes: 5,
        RepositoryRules: Array.Empty<MonitoringRepositoryRule>(),
        SkipDraftPullRequests: true,
        SkipExtraLargePullRequests: false,
        ReReviewOnPush: true,
        NotifyOnReviewReady: true,
        NotifyHighRiskOnly: false,
        MonitoringEnabled: false);

    /// <summary>
    /// The first rule whose name matches ignoring case decides, so later duplicates are ignored. A
    /// repository with no rule counts as enabled: with a rule ("api", false), "API" gives false and
    /// "web" gives true.
    /// </summary>
    public bool IsRepositoryEnabled(string repositoryName)
        => RepositoryRules.FirstOrDefault(r =>
               string.Equals(r.RepositoryName, repositoryName, StringComparison.OrdinalIgnoreCase))
               ?.AutoReviewEnabled ?? true;
}

public sealed record MonitoringRepositoryRule(string RepositoryName, bool AutoReviewEnabled);
