using System.Text.RegularExpressions;

namespace Radar.Application.Reviews;

/// <summary>
/// Spots a finding whose explanation says the problem was already there before the pull request.
/// </summary>
public static partial class PreExistingFindingHint
{
    public static bool Matches(string explanation)
        => !string.IsNullOrWhiteSpace(explanation) && PreExistingPattern().IsMatch(explanation);

    [GeneratedRegex(@"\bpre-?existing\b|\bnot introduced (by|in) this (pr|pull request|change)\b|\balready (present|existed|there) before\b", RegexOptions.IgnoreCase)]
    private static partial Regex PreExistingPattern();
}
