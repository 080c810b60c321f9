/*
 * Supplies build information for licensing and reports whether the host runs in Development. The
 * version and release date are read once, in the constructor, from this assembly's attributes and
 * kept as read-only properties.
 */
using System.Globalization;
using System.Reflection;
using Radar.Domain.Licensing;

namespace Radar.App.Services;

/// <summary>
/// Version from the assembly's informational version; the release date from the
/// "ReleaseDate" assembly metadata when the build stamps one (yyyy-MM-dd).
/// </summary>
public sealed class BuildInfoProvider : IBuildInfoProvider
{
    public BuildInfoProvider()
    {
        var assembly = typeof(BuildInfoProvider).Assembly;
        InformationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var releaseDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ReleaseDate")?.Value;
        // When the metadata is absent, or is in any layout other than yyyy-MM-dd, TryParseExact
        // fails and ReleaseDate stays null.
        ReleaseDate = DateOnly.TryParseExact(releaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    public DateOnly? ReleaseDate { get; }

    public string InformationalVersion { get; }
}

public sealed class RadarEnvironment(IHostEnvironment environment) : IRadarEnvironment
{
    public bool IsDevelopment => environment.IsDevelopment();
}
