using Radar.Domain.Settings;

namespace Radar.App.Services;

public interface IOutputFolderProbe
{
    /// <summary>Null when review packs can be written to the configured output folder, else the problem.</summary>
    Task<string?> CheckWritableAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Creates the output folder (or the default one the pack writer falls back to) and writes and
/// deletes a probe file in it.
/// </summary>
public sealed class OutputFolderProbe(ISettingsService settingsService) : IOutputFolderProbe
{
    public async Task<string?> CheckWritableAsync(CancellationToken cancellationToken = default)
    {
        var configured = (await settingsService.LoadAsync(cancellationToken)).Output.Folder;
        var folder = string.IsNullOrWhiteSpace(configured) ? RadarSettingsDefaults.GetDefaultOutputFolder() : configured;
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".write-probe-{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probe, string.Empty, cancellationToken);
            File.Delete(probe);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return $"Review packs cannot be written to {folder}: {exception.Message}";
        }
    }
}
