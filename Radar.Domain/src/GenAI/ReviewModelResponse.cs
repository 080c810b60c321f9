namespace Radar.Domain.GenAI;

/// <summary>
/// Represents the response returned by a review model adapter.
/// 
/// Responses may represent:
/// - successful model completions
/// - failed provider requests
/// - partial streaming responses
/// - transport or execution failures
/// </summary>
public sealed record ReviewModelResponse(
    bool IsSuccess,
    string Content,
    ReviewModelUsage? Usage,
    ReviewModelError? Error,
    string ProviderName,
    string Model,
    string? FinishReason,
    TimeSpan Duration,
    IReadOnlyDictionary<string, string> Metadata);
