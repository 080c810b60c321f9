/*
 * Holds a parse outcome: a success flag, the parsed opinion if any, collected messages and an
 * optional error text.
 */
namespace Radar.Domain.AuthorOpinion;

public sealed record AuthorOpinionParseResult(
    bool IsSuccess,
    AuthorOpinionPack? Opinion,
    IReadOnlyList<AuthorOpinionGenerationMessage> Messages,
    string? ErrorMessage);
