using Radar.Domain.Licensing;

namespace Radar.Application.Licensing;

/// <summary>
/// A valid stored key decides the status (licensed, or the build is newer than its update window);
/// otherwise the 14-day trial does. The first run starts the trial, and days are never counted from a
/// date earlier than the latest date already observed, so setting the clock back gains nothing.
/// </summary>
public sealed class LicenseStateService : ILicenseStateService
{
    public const int TrialDays = 14;

    private readonly ILicenseRepository _repository;
    private readonly ILicenseVerifier _verifier;
    private readonly ILicenseClock _clock;
    private readonly IBuildInfoProvider _buildInfo;
    private readonly IRadarEnvironment _environment;

    public LicenseStateService(
        ILicenseRepository repository,
        ILicenseVerifier verifier,
        ILicenseClock clock,
        IBuildInfoProvider buildInfo,
        IRadarEnvironment environment)
    {
        _repository = repository;
        _verifier = verifier;
        _clock = clock;
        _buildInfo = buildInfo;
        _environment = environment;
    }

    public event Action? StatusChanged;

    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var trial = await GetTrialStatusAsync(cancellationToken);
        var licenseKey = await _repository.GetLicenseKeyAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return trial;
        }

        var daysLeft = trial.Kind == LicenseStatusKind.Trial ? trial.TrialDaysRemaining : null;
        var result = _verifier.Verify(licenseKey);
        if (!result.IsValid || result.Payload is not { } payload)
        {
            return LicenseStatus.InvalidKey(
                result.Code ?? LicenseErrorCodes.Unparseable,
                result.Message ?? "The stored license key is not valid.") with { TrialDaysRemaining = daysLeft };
        }

        var releaseDate = _buildInfo.ReleaseDate;
        if (releaseDate is null)
        {
            return _environment.IsDevelopment
                ? LicenseStatus.LicensedForThisBuild(payload, null)
                : LicenseStatus.LicensedButBuildTooNew(
                    payload,
                    null,
                    "This build has no release date recorded, so it cannot be matched to your update window.") with { TrialDaysRemaining = daysLeft };
        }

        return releaseDate.Value <= payload.UpdatesUntil
            ? LicenseStatus.LicensedForThisBuild(payload, releaseDate)
            : LicenseStatus.LicensedButBuildTooNew(
                payload,
                releaseDate,
                $"This build was released {releaseDate.Value:yyyy-MM-dd}, after your updates ended on {payload.UpdatesUntil:yyyy-MM-dd}.") with { TrialDaysRemaining = daysLeft };
    }

    public async Task<LicenseValidationResult> ApplyLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var result = _verifier.Verify(licenseKey);
        if (!result.IsValid)
        {
            return result;
        }

        await _repository.SetLicenseKeyAsync(licenseKey.Trim(), cancellationToken);
        StatusChanged?.Invoke();
        return result;
    }

    public async Task RemoveLicenseAsync(CancellationToken cancellationToken = default)
    {
        await _repository.RemoveLicenseKeyAsync(cancellationToken);
        StatusChanged?.Invoke();
    }

    private async Task<LicenseStatus> GetTrialStatusAsync(CancellationToken cancellationToken)
    {
        var today = _clock.Today;
        var stored = await _repository.GetTrialStateAsync(cancellationToken);
        var state = stored ?? new TrialState(today, today);
        if (today > state.MaxObservedDate)
        {
            state = state with { MaxObservedDate = today };
        }

        if (state != stored)
        {
            await _repository.SetTrialStateAsync(state, cancellationToken);
        }

        var daysRemaining = TrialDays - (state.MaxObservedDate.DayNumber - state.StartDate.DayNumber);
        return daysRemaining > 0
            ? LicenseStatus.Trial(daysRemaining)
            : LicenseStatus.TrialExpired(
                $"Your {TrialDays}-day trial ended on {state.StartDate.AddDays(TrialDays):yyyy-MM-dd}. Enter a license key to generate reviews again; history, packs, and settings stay available.");
    }
}
