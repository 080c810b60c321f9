using System.Reflection;

namespace Radar.Domain.Http;

/// <summary>
/// This static class generates a <see cref="Value"/> from the primary assembly's informational version (falling back to its assembly version).
/// </summary>
public static class RadarUserAgent
{
    private static string Create()
    {
        Assembly assembly = typeof(RadarUserAgent).Assembly;
        string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        string version = informationalVersion ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        int plusIndex = version.IndexOf('+');
        if (plusIndex > 0)
        {
            version = version[..plusIndex];
        }

        version = version.Replace(" ", string.Empty, StringComparison.Ordinal);

        return $"RADAR/{version}";
    }

    /// <summary>
    /// The computed user-agent value, e.g. <c>RADAR/1.2.3</c>.
    /// </summary>
    public static string Value { get; } = Create();
}
