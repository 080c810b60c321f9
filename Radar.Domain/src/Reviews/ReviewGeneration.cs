/*
 * Enumerates review generation stages, single- or multi-pass mode, pass types and statuses, how a
 * response was parsed, and review file availability. Stages run in listed order from Queued to
 * WriteOutput, followed by Completed, Failed and Cancelled; defaults are Queued, SinglePass,
 * Planning, Planned, StructuredJson and Unknown.
 */
namespace Radar.Domain.Reviews;

public enum ReviewGenerationStage
{
    Queued,
    FetchPullRequestDetails,
    CollectChanges,
    EstimateBudget,
    PlanReview,
    BuildContextWindow,
    SummariseChanges,
    SelectRiskyFiles,
    DeepReview,
    ConsolidateReview,
    SendToModel,
    ParseResponse,
    VerifyFindings,
    GenerateMarkdown,
    WriteOutput,
    Completed,
    Failed,
    Cancelled
}

public enum ReviewExecutionMode
{
    SinglePass,
    MultiPass
}

public enum ReviewPassType
{
    Planning,
    SinglePassReview,
    Summary,
    RiskSelection,
    DeepReview,
    Consolidation,
    Output,
    Verification
}

public enum ReviewPassStatus
{
    Planned,
    Running,
    Completed,
    Failed,
    Cancelled,
    Skipped
}

public enum ReviewParseOutcome
{
    StructuredJson,
    StructuredMarkdown,
    Fallback
}

public enum ReviewFileAvailability
{
    Unknown,
    Available,
    Missing,
    Unreadable,
    PathNotRecorded,
    NotGenerated
}
