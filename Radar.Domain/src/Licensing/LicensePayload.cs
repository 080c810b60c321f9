/*
 * Immutable license data: licensee identity, tier, seat count, issue and updates-until dates.
 */
namespace Radar.Domain.Licensing;

public sealed record LicensePayload(
    int SchemaVersion,
    string KeyId,
    string LicenseeName,
    string LicenseeEmail,
    LicenseTier Tier,
    int Seats,
    DateOnly Issued,
    DateOnly UpdatesUntil);
