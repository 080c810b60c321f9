/*
 * Pairs a changed file with a score and the weighted, coded signals listed for it.
 */
using Radar.Domain.PullRequests;
namespace Radar.Domain.Reviews;
public sealed record ReviewRiskSignal(string Code, string Description, int Weight);
public sealed record ReviewRiskScore(FileChangeContext File, int Score, IReadOnlyList<ReviewRiskSignal> Signals)
{
    /// <summary>
    /// Builds a new array on each read, holding the signal descriptions in the same order as
    /// Signals.
    /// </summary>
    public IReadOnlyList<string> Reasons => Signals.Select(signal => signal.Description).ToArray();
}
