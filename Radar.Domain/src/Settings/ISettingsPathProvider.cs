/*
 * Gives the file paths for settings and for secrets.
 */
namespace Radar.Domain.Settings;

public interface ISettingsPathProvider
{
    string SettingsFilePath { get; }
    string SecretFilePath { get; }
}
