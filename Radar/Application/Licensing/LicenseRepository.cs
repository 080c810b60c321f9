using System.Globalization;
using Radar.Domain.Licensing;
using Radar.Domain.Secrets;

namespace Radar.Application.Licensing;

/// <summary>
/// Keeps the license key and the trial dates in the secret store (dates as yyyy-MM-dd).
/// </summary>
public sealed class LicenseRepository : ILicenseRepository
{
    private const string DateFormat = "yyyy-MM-dd";
    private readonly ISecretStore _secretStore;

    public LicenseRepository(ISecretStore secretStore)
    {
        _secretStore = secretStore;
    }

    public Task<string?> GetLicenseKeyAsync(CancellationToken cancellationToken) =>
        _secretStore.GetSecretAsync(SecretKeys.LicenseKey, cancellationToken);

    public Task SetLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken) =>
        _secretStore.SetSecretAsync(SecretKeys.LicenseKey, licenseKey, cancellationToken);

    public Task RemoveLicenseKeyAsync(CancellationToken cancellationToken) =>
        _secretStore.DeleteSecretAsync(SecretKeys.LicenseKey, cancellationToken);

    public async Task<TrialState?> GetTrialStateAsync(CancellationToken cancellationToken)
    {
        var start = ParseDate(await _secretStore.GetSecretAsync(SecretKeys.LicenseTrialStart, cancellationToken));
        if (start is null)
        {
            return null;
        }

        var maxObserved = ParseDate(await _secretStore.GetSecretAsync(SecretKeys.LicenseTrialMaxObservedDate, cancellationToken));
        return new TrialState(start.Value, maxObserved is { } max && max > start.Value ? max : start.Value);
    }

    public async Task SetTrialStateAsync(TrialState state, CancellationToken cancellationToken)
    {
        await _secretStore.SetSecretAsync(SecretKeys.LicenseTrialStart, state.StartDate.ToString(DateFormat, CultureInfo.InvariantCulture), cancellationToken);
        await _secretStore.SetSecretAsync(SecretKeys.LicenseTrialMaxObservedDate, state.MaxObservedDate.ToString(DateFormat, CultureInfo.InvariantCulture), cancellationToken);
    }

    private static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
