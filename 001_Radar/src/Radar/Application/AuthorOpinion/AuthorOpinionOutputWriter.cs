using System.Globalization;
using System.Text;
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Writes the opinion pack beside the review packs: <c>Output.Folder</c> (or the default folder), named
/// by <c>Output.FileNamePattern</c> with "-author-opinion" before ".md". An earlier pack is kept: the
/// new file gets a "-2", "-3"... suffix.
/// </summary>
public sealed class AuthorOpinionOutputWriter : IAuthorOpinionOutputWriter
{
    private readonly ISettingsService _settingsService;

    public AuthorOpinionOutputWriter(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public async Task<AuthorOpinionOutputFile> WriteAsync(
        string markdown,
        PullRequestReviewContext context,
        AuthorOpinionPack opinion,
        CancellationToken cancellationToken)
    {
        var output = (await _settingsService.LoadAsync(cancellationToken)).Output;
        var folder = string.IsNullOrWhiteSpace(output.Folder) ? RadarSettingsDefaults.GetDefaultOutputFolder() : output.Folder;
        var pattern = string.IsNullOrWhiteSpace(output.FileNamePattern) ? RadarSettingsDefaults.FileNamePattern : output.FileNamePattern;
        var name = pattern
            .Replace("{repository}", ReviewOutputWriter.Slug(opinion.RepositoryName, 60), StringComparison.OrdinalIgnoreCase)
            .Replace("{prId}", opinion.PullRequestId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{slug}", ReviewOutputWriter.Slug(opinion.PullRequestTitle, 60), StringComparison.OrdinalIgnoreCase);
        name = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
        var stem = (name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name) + "-author-opinion";

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, stem + ".md");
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

        return new AuthorOpinionOutputFile(path, Path.GetFileName(path), bytes.Length, DateTimeOffset.UtcNow);
    }
}
