using System.Diagnostics;

namespace Radar.Application.Browser;

/// <summary>
/// Hands a file, folder or URL to the operating system's opener: explorer on Windows, open on macOS,
/// xdg-open elsewhere.
/// </summary>
public static class SystemOpener
{
    /// <returns>The opener that was started.</returns>
    public static string Open(string target)
    {
        var executable = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
        startInfo.ArgumentList.Add(target);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{executable} did not start.");
        return executable;
    }
}
