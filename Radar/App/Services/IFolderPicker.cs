namespace Radar.App.Services;

public interface IFolderPicker
{
    bool IsAvailable { get; }

    Task<string?> PickFolderAsync(string title, string? initialFolder);
}

/// <summary>
/// The app is a server process: it has no folder dialog to show, so the path is typed.
/// </summary>
public sealed class UnavailableFolderPicker : IFolderPicker
{
    public bool IsAvailable => false;

    public Task<string?> PickFolderAsync(string title, string? initialFolder) => Task.FromResult<string?>(null);
}
