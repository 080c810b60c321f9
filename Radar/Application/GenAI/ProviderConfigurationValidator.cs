using Radar.Domain.Settings;
using Radar.Domain.Validation;

namespace Radar.Application.GenAI;

/// <summary>
/// Runs the settings validator the save path uses, so the editor shows the same messages
/// (its own section's and errors elsewhere that would block saving).
/// </summary>
public sealed class ProviderConfigurationValidator : IProviderConfigurationValidator
{
    private readonly IRadarSettingsValidator _settingsValidator;

    public ProviderConfigurationValidator(IRadarSettingsValidator settingsValidator)
        => _settingsValidator = settingsValidator;

    public IReadOnlyList<ValidationMessage> Validate(RadarSettings settings)
        => _settingsValidator.Validate(settings).Messages;
}
