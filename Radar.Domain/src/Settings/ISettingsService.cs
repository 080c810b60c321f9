/*
 * Loads, saves, validates and resets application settings, asynchronously; saving returns a result
 * object and validation a ValidationResult.
 */
using Radar.Domain.Validation;

namespace Radar.Domain.Settings;

public interface ISettingsService
{
    Task<RadarSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task<SaveSettingsResult> SaveAsync(RadarSettings settings, CancellationToken cancellationToken = default);
    Task<ValidationResult> ValidateAsync(RadarSettings settings, CancellationToken cancellationToken);
    Task ResetAsync(CancellationToken cancellationToken);
}
