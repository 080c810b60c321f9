/*
 * Remembers a review vote per key, ignoring key case, and returns it only while the caller's
 * updatedAt equals the stored one.
 */
using System.Collections.Concurrent;
using Radar.Domain.PullRequests;

namespace Radar.GitHub;

public sealed class GitHubMyVoteCache
{
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public bool TryGet(string key, DateTimeOffset? updatedAt, out MyReviewVote? vote)
    {
        // A null updatedAt always misses, even when Set stored null for that key.
        if (updatedAt is not null && _entries.TryGetValue(key, out var entry) && entry.UpdatedAt == updatedAt)
        {
            vote = entry.Vote;
            return true;
        }

        vote = null;
        return false;
    }

    public void Set(string key, DateTimeOffset? updatedAt, MyReviewVote? vote)
    {
        // Last write for a key wins, and a null vote is cached too.
        _entries[key] = new Entry(updatedAt, vote);
    }

    private sealed record Entry(DateTimeOffset? UpdatedAt, MyReviewVote? Vote);
}
