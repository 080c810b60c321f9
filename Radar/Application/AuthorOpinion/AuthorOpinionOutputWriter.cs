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
        var (folder, stem) = await ReviewOutputWriter.FolderAndStemAsync(_settingsService, opinion.RepositoryName, opinion.PullRequestId, opinion.PullRequestTitle, cancellationToken);
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(markdown);
        var path = await ReviewOutputWriter.WriteNewFileAsync(folder, stem + "-author-opinion", bytes, cancellationToken);
        return new AuthorOpinionOutputFile(path, Path.GetFileName(path), bytes.Length, DateTimeOffset.UtcNow);
    }
}
