/*
 * Turns a timestamp into a short age label, measured from UTC now unless a reference time is
 * supplied.
 */
namespace Radar.App.Components.Shared;

public static class RelativeTime
{
    public static string Format(DateTimeOffset value)
    {
        return Format(value, DateTimeOffset.UtcNow);
    }

    public static string Format(DateTimeOffset value, DateTimeOffset now)
    {
        // Values are truncated: 90 minutes gives "1h ago" and 47 hours gives "1d ago". A future
        // value makes delta negative, which gives "just now".
        var delta = now - value;
        if (delta < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        if (delta < TimeSpan.FromHours(1))
        {
            return $"{(int)delta.TotalMinutes}m ago";
        }

        if (delta < TimeSpan.FromHours(24))
        {
            return $"{(int)delta.TotalHours}h ago";
        }

        return $"{(int)delta.TotalDays}d ago";
    }
}
