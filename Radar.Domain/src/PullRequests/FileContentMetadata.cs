namespace Radar.Domain.PullRequests;

/// <summary>
/// Optional metadata about a retrieved file blob. Used for future guardrails
/// (content type detection, estimated size from blob API, binary detection) without
/// changing the side-by-side contract.
/// </summary>
public sealed record FileContentMetadata(
    string? ContentType,
    long? Size,
    bool? IsBinary)
{
    /// <summary>MIME or descriptive content type when reported by the platform.</summary>
    public string? ContentType { get; init; } = ContentType;

    /// <summary>Size in bytes when reported by the platform blob metadata.</summary>
    public long? Size { get; init; } = Size;

    /// <summary>True when the content is known to be binary; null when the platform did not 
    /// report it.</summary>
    public bool? IsBinary { get; init; } = IsBinary;
}
