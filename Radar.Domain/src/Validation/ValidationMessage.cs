/*
 * One finding: code, "Error" or "Warning" severity text, field path, message.
 */
namespace Radar.Domain.Validation;

public sealed record ValidationMessage(string Code, string Severity, string Field, string Message);
