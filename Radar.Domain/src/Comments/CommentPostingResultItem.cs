/*
 * Outcome for a single comment draft: its posting status, the posted comment when there is one,
 * and optional error details and messages.
 */
using System.Collections.Generic;

namespace Radar.Domain.Comments;

public sealed record CommentPostingResultItem(
    string CommentDraftId,
    CommentPostingStatus Status,
    PostedCommentRef? PostedComment,
    string? ErrorCode,
    string? ErrorMessage,
    IReadOnlyList<CommentPostingValidationMessage> Messages);
