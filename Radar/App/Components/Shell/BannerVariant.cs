/*
 * Names the five visual variants a shell banner can take.
 */
namespace Radar.App.Components.Shell;

public enum BannerVariant
{
    Info,
    Success,
    Warning,
    Danger,
    Notice
}
