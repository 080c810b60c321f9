/*
 * Validates settings synchronously into a ValidationResult.
 */
using Radar.Domain.Settings;

namespace Radar.Domain.Validation;

public interface IRadarSettingsValidator
{
    ValidationResult Validate(RadarSettings settings);
}
