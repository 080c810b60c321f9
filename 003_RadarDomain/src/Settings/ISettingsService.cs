using Radar.Domain.Validation;

namespace Radar.Domain.Settings;

public interface ISettingsService
{
    Task<RadarSettings> LoadAsync(CancellationToken cancellationToken);
    Task<SaveSettingsResult> SaveAsync(RadarSettings settings, CancellationToken cancellationToken);
    Task<ValidationResult> ValidateAsync(RadarSettings settings, CancellationToken cancellationToken);
    Task ResetAsync(CancellationToken cancellationToken);
}
