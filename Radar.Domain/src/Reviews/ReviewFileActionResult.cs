/*
 * Reports whether a file action succeeded, with a message and an optional path.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewFileActionResult(bool Succeeded, string Message, string? Path);
