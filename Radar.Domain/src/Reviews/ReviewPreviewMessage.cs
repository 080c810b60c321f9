/*
 * Carries one coded message with severity and detail for a review preview.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewPreviewMessage(string Code, string Severity, string Message, string Detail);
