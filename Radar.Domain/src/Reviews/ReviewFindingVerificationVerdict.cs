/*
 * Outcome of verifying a finding; the default value is Confirmed.
 */
namespace Radar.Domain.Reviews;

public enum ReviewFindingVerificationVerdict
{
    Confirmed,
    Refuted,
    CannotVerify
}
