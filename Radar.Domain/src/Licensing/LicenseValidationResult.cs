/*
 * Outcome of a license check: Success sets only the payload, and Failure sets only an error code
 * and message.
 */
namespace Radar.Domain.Licensing;

public sealed record LicenseValidationResult(bool IsValid, LicensePayload? Payload, string? Code, string? Message)
{
    public static LicenseValidationResult Success(LicensePayload payload) => new(true, payload, null, null);

    public static LicenseValidationResult Failure(string code, string message) => new(false, null, code, message);
}
