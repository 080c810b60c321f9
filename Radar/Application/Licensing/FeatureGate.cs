using Radar.Domain.Licensing;

namespace Radar.Application.Licensing;

/// <summary>
/// Generation is allowed with a license valid for this build or while the trial runs; history, packs
/// and settings are never gated.
/// </summary>
public sealed class FeatureGate : IFeatureGate
{
    private readonly ILicenseStateService _licenseState;

    public FeatureGate(ILicenseStateService licenseState)
    {
        _licenseState = licenseState;
    }

    public async Task<FeatureGateDecision> CanGenerateAsync(CancellationToken cancellationToken)
    {
        var status = await _licenseState.GetStatusAsync(cancellationToken);
        if (status.Kind is LicenseStatusKind.LicensedForThisBuild or LicenseStatusKind.Trial || status.TrialDaysRemaining > 0)
        {
            return FeatureGateDecision.Allowed(status);
        }

        return FeatureGateDecision.Blocked(
            status,
            status.Code ?? LicenseErrorCodes.TrialExpired,
            status.Message ?? "The trial has ended and no license is valid for this build. Enter a license key to generate reviews.");
    }
}
