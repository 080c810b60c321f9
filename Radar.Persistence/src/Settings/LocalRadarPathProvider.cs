/*
 * Computes the settings and development-secrets file paths once, in a RADAR folder under the
 * user's application-data directory. When that directory is reported as empty, it falls back to a
 * .config folder in the user profile.
 */
using Radar.Domain.Settings;

namespace Radar.Persistence.Settings;

public sealed class LocalRadarPathProvider : ISettingsPathProvider
{
    public LocalRadarPathProvider()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        var configDirectory = Path.Combine(appData, "RADAR");
        SettingsFilePath = Path.Combine(configDirectory, "settings.json");
        SecretFilePath = Path.Combine(configDirectory, "development-secrets.json");
    }

    public string SettingsFilePath { get; }

    public string SecretFilePath { get; }
}
