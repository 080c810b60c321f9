/*
 * Enumerates license status outcomes and the two license tiers.
 */
namespace Radar.Domain.Licensing;

public enum LicenseStatusKind
{
    LicensedForThisBuild,
    LicensedButBuildTooNew,
    Trial,
    TrialExpired,
    NoLicense,
    InvalidKey
}

public enum LicenseTier
{
    Personal,
    Team
}
