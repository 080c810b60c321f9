/*
 * Registers the Azure DevOps clients as typed HTTP clients and exposes them through their
 * interfaces: the pull request client, the refresh provider, the context client (also as the
 * generic context client, which callers pick by Source) and the comment poster.
 */
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;

namespace Radar.AzureDevOps;

/// <summary>
/// Provides Azure DevOps provider registration helpers for the application host.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the Azure DevOps pull-request source provider and its supporting services.
    /// </summary>
    /// <param name="services">The service collection to update.</param>
    /// <returns>The updated service collection.</returns>
    public static IServiceCollection AddRadarAzureDevOps(this IServiceCollection services)
    {
        services.AddSingleton<IAzureDevOpsAuthenticator, AzureDevOpsPatAuthenticator>();
        services.AddHttpClient<AzureDevOpsPullRequestClient>();
        services.AddScoped<IAzureDevOpsPullRequestClient>(serviceProvider => serviceProvider.GetRequiredService<AzureDevOpsPullRequestClient>());
        services.AddHttpClient<AzureDevOpsPullRequestContextClient>();
        services.AddScoped<IAzureDevOpsPullRequestContextClient>(serviceProvider => serviceProvider.GetRequiredService<AzureDevOpsPullRequestContextClient>());
        services.AddScoped<IPullRequestContextClient>(serviceProvider => serviceProvider.GetRequiredService<IAzureDevOpsPullRequestContextClient>());
        services.AddScoped<AzureDevOpsPullRequestRefreshProvider>();
        services.AddScoped<ISourceControlPullRequestRefreshProvider>(serviceProvider => serviceProvider.GetRequiredService<AzureDevOpsPullRequestRefreshProvider>());
        services.AddHttpClient<AzureDevOpsCommentPostingClient>();
        services.AddScoped<ISourceControlCommentPostingClient>(serviceProvider => serviceProvider.GetRequiredService<AzureDevOpsCommentPostingClient>());
        return services;
    }
}
