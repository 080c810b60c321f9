namespace Radar.Domain.PullRequests;

/// <summary>Source-neutral raw file change metadata returned by read-only PR/MR providers.</summary>
public sealed record RawFileChange(
	int? ChangeId,
	int? ChangeTrackingId,
	string Path,
	string? OriginalPath,
	string? ChangeType,
	string? ObjectId,
	FileContentMetadata Metadata,
	bool IsFolder,
	string? InlineContentOrDiff = null,
	int? Additions = null,
	int? Deletions = null,
	string? ContentUrl = null,
	string? CommitId = null);
