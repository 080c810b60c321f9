/*
 * Pairs the validity flag with messages; Success is a shared valid, empty result.
 */
namespace Radar.Domain.Validation;

public sealed record ValidationResult(bool IsValid, IReadOnlyList<ValidationMessage> Messages)
{
    public static ValidationResult Success { get; } = new(true, Array.Empty<ValidationMessage>());
}
