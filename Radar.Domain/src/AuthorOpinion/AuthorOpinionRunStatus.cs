/*
 * Status values an author opinion run can take, each with a fixed number.
 */
namespace Radar.Domain.AuthorOpinion;

public enum AuthorOpinionRunStatus
{
    Queued = 0,
    FetchingContext = 1,
    BuildingPrompt = 2,
    WaitingForModel = 3,
    ParsingResponse = 4,
    RenderingMarkdown = 5,
    WritingOutput = 6,
    Completed = 7,
    Failed = 8,
    Cancelled = 9
}
