using System.Globalization;

namespace Radar.Application.Reviews;

/// <summary>
/// Display labels shared by the pages. Other members live in sibling files of this partial class.
/// </summary>
public static partial class ReviewDisplayFormat
{
    /// <summary>"850 ms" under a second, otherwise "1.2 s".</summary>
    public static string LatencyLabel(TimeSpan duration)
        => duration.TotalSeconds < 1
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(0, duration.TotalMilliseconds):0} ms")
            : string.Create(CultureInfo.InvariantCulture, $"{duration.TotalSeconds:0.0} s");
}
