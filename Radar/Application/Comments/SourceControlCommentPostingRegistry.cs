using Radar.Domain.Comments;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Application.Comments;

/// <summary>
/// Finds the posting client for a pull request's source. Azure DevOps has one; GitHub is read-only,
/// so its pull requests get a capability that says posting is not supported.
/// </summary>
public sealed class SourceControlCommentPostingRegistry : ISourceControlCommentPostingRegistry
{
    private readonly IEnumerable<ISourceControlCommentPostingClient> _clients;

    public SourceControlCommentPostingRegistry(IEnumerable<ISourceControlCommentPostingClient> clients)
    {
        _clients = clients;
    }

    public Task<CommentPostingCapability> GetCapabilityAsync(PullRequestRef pullRequest, CommentPostingSettings settings, CancellationToken cancellationToken = default)
    {
        if (TryGetClient(pullRequest) is { } client)
        {
            return client.GetCapabilityAsync(pullRequest, settings, cancellationToken);
        }

        var providerType = ProviderType(pullRequest);
        var name = providerType == SourceControlProviderType.GitHub ? "GitHub" : pullRequest.Source.ToString();
        var limitation = providerType == SourceControlProviderType.GitHub
            ? "Posting is not supported for GitHub pull requests: the GitHub connection is read-only."
            : $"Posting is not supported for {name} pull requests.";
        return Task.FromResult(new CommentPostingCapability(name, providerType ?? SourceControlProviderType.AzureDevOps, false, false, false, false, false, false, [limitation]));
    }

    public ISourceControlCommentPostingClient? TryGetClient(PullRequestRef pullRequest)
    {
        var providerType = ProviderType(pullRequest);
        return providerType is null ? null : _clients.FirstOrDefault(client => client.SourceProviderType == providerType);
    }

    private static SourceControlProviderType? ProviderType(PullRequestRef pullRequest) => pullRequest.Source switch
    {
        PullRequestProviderSource.AzureDevOps => SourceControlProviderType.AzureDevOps,
        PullRequestProviderSource.GitHub => SourceControlProviderType.GitHub,
        _ => null
    };
}
