/*
 * Turns the run's repository, pull request id and title into a file name and writes the Markdown
 * pack as UTF-8 without a byte-order mark. FolderAndStemAsync builds the folder and the name, and
 * WriteNewFileAsync only ever creates new files.
 */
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
        // Settings are loaded again here, so the folder and pattern are the ones in effect at
        // write time.
        var (folder, stem) = await FolderAndStemAsync(_settingsService, run.RepositoryName, run.PullRequestId, run.PullRequestTitle, cancellationToken);
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(markdown);
        var path = await WriteNewFileAsync(folder, stem, bytes, cancellationToken);
        // The size reported is the byte count, which is larger than the character count when the
        // text has non-ASCII characters.
        return new ReviewOutputFile(path, Path.GetFileName(path), bytes.Length, DateTimeOffset.UtcNow);
    }

    /// <summary>The output folder and the file name from <c>Output.FileNamePattern</c> without ".md", with characters a file name cannot hold replaced.</summary>
    internal static async Task<(string Folder, string Stem)> FolderAndStemAsync(
        ISettingsService settingsService,
        string repositoryName,
        int pullRequestId,
        string pullRequestTitle,
        CancellationToken cancellationToken)
    {
        var output = (await settingsService.LoadAsync(cancellationToken)).Output;
        var folder = string.IsNullOrWhiteSpace(output.Folder) ? RadarSettingsDefaults.GetDefaultOutputFolder() : output.Folder;
        var pattern = string.IsNullOrWhiteSpace(output.FileNamePattern) ? RadarSettingsDefaults.FileNamePattern : output.FileNamePattern;
        // Placeholders match in any letter case and are replaced by slugs. For example, the
        // pattern "{repository}-pr{prId}-{slug}" with "My Repo", 42 and "Fix: null check!" gives
        // "my-repo-pr42-fix-null-check".
        var name = pattern
            .Replace("{repository}", Slug(repositoryName, 60), StringComparison.OrdinalIgnoreCase)
            .Replace("{prId}", pullRequestId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{slug}", Slug(pullRequestTitle, 60), StringComparison.OrdinalIgnoreCase);
        // Any character not allowed in a file name becomes '-', including ones from the pattern's
        // literal text, so a '/' cannot point into another folder.
        name = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
        // A trailing ".md" in any letter case is dropped because WriteNewFileAsync adds one, so
        // "x.md" does not become "x.md.md".
        return (folder, name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name);
    }

    /// <summary>Writes <paramref name="bytes"/> to "{stem}.md"; when the name is taken, "{stem}-2.md", "{stem}-3.md"... Returns the path written.</summary>
    internal static async Task<string> WriteNewFileAsync(string folder, string stem, byte[] bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, stem + ".md");
        // attempt starts at 2 because the first try uses the bare stem.
        for (var attempt = 2; ; attempt++)
        {
            try
            {
                // CreateNew fails when the file already exists, so a file that appears after an
                // earlier check is never overwritten.
                await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await stream.WriteAsync(bytes, cancellationToken);
                return path;
            }
            catch (IOException) when (File.Exists(path) && attempt < 1000)
            {
                // Only an IOException with the target file present moves on to the next name, and
                // other IO errors propagate. Once attempt reaches 1000 the conflict also
                // propagates, so "{stem}-999.md" is the last name tried.
                path = Path.Combine(folder, $"{stem}-{attempt}.md");
            }
        }
    }

    /// <summary>
    /// Keeps ASCII letters and digits in lower case and turns each run of other characters into one
    /// hyphen, skipping leading ones. Letters outside ASCII count as separators.
    /// </summary>
    private static string Slug(string? text, int maxLength)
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
        // After cutting to maxLength, a trailing hyphen is removed again. An empty result becomes
        // "review".
        if (slug.Length > maxLength)
        {
            slug = slug[..maxLength].TrimEnd('-');
        }

        return slug.Length == 0 ? "review" : slug;
    }
}
