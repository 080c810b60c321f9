/*
 * Kinds of comment draft, each with an explicit value.
 */
namespace Radar.Domain.Comments;

public enum CommentDraftKind
{
    Finding = 0,
    Question = 1,
    Suggestion = 2,
    GeneralPrComment = 3,
    FileSummaryComment = 4
}
