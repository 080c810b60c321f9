/*
 * Carries the data of review prompt building: the build outcome (request, metadata, messages or an
 * error message), prompt options, and a model call pairing settings with a completion delegate.
 */
namespace Radar.Domain.Reviews;

using System.Text.Json;
using Radar.Domain.GenAI;

public sealed record ReviewPromptBuildResult(
    bool IsSuccess,
    ReviewModelRequest? ModelRequest,
    ReviewPromptMetadata? Metadata,
    IReadOnlyList<ReviewGenerationMessage> Messages,
    string ErrorMessage);

public sealed record ReviewPromptOptions(
    string ProviderName,
    string Model,
    int? MaxOutputTokens,
    decimal? Temperature,
    bool PreferJson,
    bool IncludePromptMetadata,
    bool IncludeExcludedFilesSummary,
    int? ContextWindow);

/// <summary>
/// CompleteAsync maps a built request and cancellation token to a task yielding the model's
/// response.
/// </summary>
public sealed record ReviewModelClientCall(
    string ProviderName,
    string Model,
    int? MaxOutputTokens,
    decimal? Temperature,
    bool PreferJson,
    Func<ReviewModelRequest, CancellationToken, Task<ReviewModelResponse>> CompleteAsync);
