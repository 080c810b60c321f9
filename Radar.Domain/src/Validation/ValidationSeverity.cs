/*
 * Severity labels kept as string constants, not an enum.
 */
namespace Radar.Domain.Validation;

public static class ValidationSeverity
{
    public const string Error = "Error";
    public const string Warning = "Warning";
    public const string Info = "Info";
}
