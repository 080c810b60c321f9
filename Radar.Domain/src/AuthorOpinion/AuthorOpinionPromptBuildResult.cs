/*
 * Holds a prompt-building outcome: a success flag, the optional model request and prompt metadata,
 * collected messages and an optional error text.
 */
namespace Radar.Domain.AuthorOpinion;

using Radar.Domain.GenAI;

public sealed record AuthorOpinionPromptBuildResult(
    bool IsSuccess,
    ReviewModelRequest? ModelRequest,
    AuthorOpinionPromptMetadata? Metadata,
    IReadOnlyList<AuthorOpinionGenerationMessage> Messages,
    string? ErrorMessage);
