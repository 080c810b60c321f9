using Radar.Domain.Settings;
using Radar.Domain.Validation;

namespace Radar.Application.GenAI;

/// <summary>
/// Validates settings being edited in the provider editor, before they are saved.
/// </summary>
public interface IProviderConfigurationValidator
{
    IReadOnlyList<ValidationMessage> Validate(RadarSettings settings);
}
