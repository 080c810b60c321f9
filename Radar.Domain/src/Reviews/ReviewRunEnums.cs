/*
 * Whether a run started by hand or automatically, plus run statuses, Queued being the default.
 */
namespace Radar.Domain.Reviews;

public enum ReviewTrigger
{
    Manual,
    Automatic
}

public enum ReviewRunStatus
{
    Queued,
    FetchingContext,
    BuildingPrompt,
    WaitingForModel,
    ParsingResponse,
    RenderingMarkdown,
    WritingOutput,
    Completed,
    Failed,
    Cancelled
}
