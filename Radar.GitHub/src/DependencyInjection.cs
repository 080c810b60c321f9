/*
 * Registers the GitHub client as a typed HTTP client and exposes it through both client
 * interfaces. It also registers the refresh service both as itself and as the refresh provider,
 * plus one shared vote cache.
 */
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.PullRequests;

namespace Radar.GitHub;

/// <summary>
/// Provides GitHub provider registration helpers for the application host.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the GitHub pull-request source provider and its supporting services.
    /// </summary>
    /// <param name="services">The service collection to update.</param>
    /// <returns>The updated service collection.</returns>
    public static IServiceCollection AddRadarGitHub(this IServiceCollection services)
    {
        services.AddHttpClient<GitHubPullRequestClient>();
        // Each factory resolves the typed client, which AddHttpClient registers as transient, so
        // each interface gets its own instance per scope.
        services.AddScoped<IGitHubPullRequestClient>(serviceProvider => serviceProvider.GetRequiredService<GitHubPullRequestClient>());
        services.AddScoped<IPullRequestContextClient>(serviceProvider => serviceProvider.GetRequiredService<GitHubPullRequestClient>());
        services.AddSingleton<GitHubMyVoteCache>();
        services.AddScoped<GitHubPullRequestRefreshService>();
        services.AddScoped<ISourceControlPullRequestRefreshProvider>(serviceProvider => serviceProvider.GetRequiredService<GitHubPullRequestRefreshService>());
        return services;
    }
}
