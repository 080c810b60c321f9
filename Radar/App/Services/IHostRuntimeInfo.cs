namespace Radar.App.Services;

public interface IHostRuntimeInfo
{
    bool IsDesktopShell { get; }
}

/// <summary>
/// The app runs on the user's own machine, so file and folder actions are offered.
/// </summary>
public sealed class LocalHostRuntimeInfo : IHostRuntimeInfo
{
    public bool IsDesktopShell => true;
}
