namespace Radar.Domain.Comments;

/// <summary>
/// Carries the outcome of a comment posting request back to the application.
/// </summary>
public sealed record SourceControlCommentPostingResponse(
    bool IsSuccess,
    PostedCommentRef? PostedComment,
    string? ErrorCode,
    string? ErrorMessage,
    IReadOnlyList<CommentPostingValidationMessage> Messages);
