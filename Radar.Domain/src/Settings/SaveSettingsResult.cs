/*
 * Pairs a save's success flag with its validation outcome and a message.
 */
using Radar.Domain.Validation;

namespace Radar.Domain.Settings;

public sealed record SaveSettingsResult(
    bool Succeeded,
    ValidationResult Validation,
    string Message);
