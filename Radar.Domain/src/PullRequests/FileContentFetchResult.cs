/*
 * Models one file content fetch outcome, with factory methods for the two outcomes that carry no
 * content.
 */
namespace Radar.Domain.PullRequests;

/// <summary>Outcome of one bounded, read-only file content fetch attempt.</summary>
public sealed record FileContentFetchResult(
	bool IsAvailable,
	FileContentMode Mode,
	string? Content,
	string? UnavailableReason,
	int? CharacterCount)
{
	/// <summary>
	/// Only the reason is set; Content and CharacterCount stay null.
	/// </summary>
	public static FileContentFetchResult Unavailable(string reason) => new(false, FileContentMode.Unavailable, null, reason, null);

	/// <summary>
	/// Reports available with null Content, so IsAvailable alone does not mean content is present.
	/// </summary>
	public static FileContentFetchResult Deleted() => new(true, FileContentMode.Deleted, null, null, null);
}
