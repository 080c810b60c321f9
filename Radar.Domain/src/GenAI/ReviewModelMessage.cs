/*
 * Holds one chat message as a role paired with its text content.
 */
namespace Radar.Domain.GenAI;

public sealed record ReviewModelMessage(string Role, string Content);
