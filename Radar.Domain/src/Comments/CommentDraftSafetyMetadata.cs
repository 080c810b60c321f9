/*
 * Immutable record describing how fully a comment draft's source was covered, which safety
 * concerns were flagged, and any free-text notes.
 */
using System.Collections.Generic;

namespace Radar.Domain.Comments;

public sealed record CommentDraftSafetyMetadata(
    string CoverageLevel,
    bool WasFileDeeplyReviewed,
    bool WasFileSummarisedOnly,
    bool WasContextTruncated,
    bool WasContentUnavailable,
    bool ReferencesExcludedFile,
    bool ContainsPotentialSecret,
    bool ContainsUnsupportedLineReference,
    IReadOnlyList<string> SafetyNotes);
