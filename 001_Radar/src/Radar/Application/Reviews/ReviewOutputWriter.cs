using System.Globalization;
using System.Text;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.Application.Reviews;

/// <summary>
/// Writes the pack into <c>Output.Folder</c> (or the default folder) named by <c>Output.FileNamePattern</c>
/// (<c>{repository}</c>, <c>{prId}</c>, <c>{slug}</c>). An existing pack of an earlier run is kept: the
/// new file gets a "-2", "-3"... suffix.
/// </summary>
public sealed class ReviewOutputWriter : IReviewOutputWriter
{
    private readonly ISettingsService _settingsService;

    public ReviewOutputWriter(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public async Task<ReviewOutputFile> WriteAsync(
        string markdown,
        PullRequestReviewContext context,
        ReviewRun run,
        ReviewProfile profile,
        CancellationToken cancellationToken)
    {
        var output = (await _settingsService.LoadAsync(cancellationToken)).Output;
        var folder = string.IsNullOrWhiteSpace(output.Folder) ? RadarSettingsDefaults.GetDefaultOutputFolder() : output.Folder;
        var pattern = string.IsNullOrWhiteSpace(output.FileNamePattern) ? RadarSettingsDefaults.FileNamePattern : output.FileNamePattern;
        var name = pattern
            .Replace("{repository}", Slug(run.RepositoryName, 60), StringComparison.OrdinalIgnoreCase)
            .Replace("{prId}", run.PullRequestId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{slug}", Slug(run.PullRequestTitle, 60), StringComparison.OrdinalIgnoreCase);
        name = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
        if (!name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            name += ".md";
        }

        Directory.CreateDirectory(folder);
        var stem = Path.GetFileNameWithoutExtension(name);
        var path = Path.Combine(folder, name);
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(markdown);
        for (var attempt = 2; ; attempt++)
        {
            try
            {
                await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await stream.WriteAsync(bytes, cancellationToken);
                break;
            }
            catch (IOException) when (File.Exists(path) && attempt < 1000)
            {
                path = Path.Combine(folder, $"{stem}-{attempt}.md");
            }
        }

        return new ReviewOutputFile(path, Path.GetFileName(path), bytes.Length, DateTimeOffset.UtcNow);
    }

    internal static string Slug(string? text, int maxLength)
    {
        var builder = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        var slug = builder.ToString().Trim('-');
        if (slug.Length > maxLength)
        {
            slug = slug[..maxLength].TrimEnd('-');
        }

        return slug.Length == 0 ? "review" : slug;
    }
}
