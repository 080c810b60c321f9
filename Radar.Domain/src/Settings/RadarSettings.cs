/*
 * Builds the application's default configuration and declares the record shapes for its Azure
 * DevOps and GenAI sections. Create fills each section in turn: Azure DevOps connection fields are
 * left unset, a single enabled mock GenAI provider is named as the default, the output folder
 * comes from GetDefaultOutputFolder, and review sizes get fixed limits. The remaining sections
 * take their types' Default instances or an empty provider list.
 */
using Radar.Domain.Comments;
using Radar.Domain.GenAI;

namespace Radar.Domain.Settings;

public static class RadarSettingsDefaults
{
    /// <summary>
    /// The .md extension makes every generated file name a Markdown file.
    /// </summary>
    public const string FileNamePattern = "{repository}-{prId}-{slug}.md";

    public static RadarSettings Create()
    {
        // Organization, project and repository lists start empty, so the user must supply them
        // before any Azure DevOps query can target something.
        var azureDevOps = new AzureDevOpsSettings(
            OrganizationUrl: null,
            Project: null,
            Repositories: [],
            ExcludedRepositories: [],
            DefaultTargetBranches: ["main", "master", "develop"],
            ReviewerMode: ReviewerMode.RepositoryScope,
            ReviewerDisplayNameOrEmail: null,
            TeamName: null,
            PageSize: 100,
            RequestTimeoutSeconds: 60);

        // DefaultProviderName matches the Name of the only listed provider, so the default
        // resolves to that entry; the last two arguments are passed by position.
        var genAi = new GenAiSettings(
            DefaultProviderName: "Mock",
            Providers:
            [
                new GenAiProviderSettings(
                    Name: "Mock",
                    Type: GenAiProviderType.Mock,
                    BaseUrl: null,
                    Model: "mock-reviewer-v1",
                    DeploymentName: null,
                    ApiVersion: null,
                    ContextWindow: GenAiDefaults.LocalContextWindow,
                    MaxOutputTokens: GenAiDefaults.MaxOutputTokens,
                    Temperature: 0.2m,
                    TimeoutSeconds: 120,
                    CodeMayLeaveMachine: false,
                    IsEnabled: true,
                    UseStreaming: false,
                    new Dictionary<string, string>(),
                    null)
            ]);

        var output = new OutputSettings(
            Folder: GetDefaultOutputFolder(),
            FileNamePattern: FileNamePattern,
            IncludePromptMetadata: true);

        // At the per-file cap of 20,000 characters, six files already reach the 120,000 total.
        var reviewLimits = new ReviewLimitSettings(
            MaxFiles: 50,
            MaxCharactersPerFileDiff: 20_000,
            MaxTotalPromptCharacters: 120_000);

        var reviewPackContext = ReviewPackContextSettings.Default;
        var sourceControl = new SourceControlSettings(
            DefaultProviderName: null,
            Providers: []);
        var commentPosting = CommentPostingSettings.Default;
        MonitoringSettings monitoring = MonitoringSettings.Default;

        // SelectedSourceKind is not passed, so it stays null.
        return new RadarSettings(
            AzureDevOps: azureDevOps,
            GenAi: genAi,
            Output: output,
            ReviewLimits: reviewLimits,
            ReviewPackContext: reviewPackContext,
            SourceControl: sourceControl,
            CommentPosting: commentPosting,
            Monitoring: monitoring);
    }

    /// <summary>
    /// Returns a path ending in RADAR/review-packs and does not create the folder.
    /// </summary>
    public static string GetDefaultOutputFolder()
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath returns an empty string when the special folder is unavailable, so the
        // user profile is used as a fallback.
        var basePath = string.IsNullOrWhiteSpace(localApplicationData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : localApplicationData;

        return Path.Combine(basePath, "RADAR", "review-packs");
    }
}

/// <summary>
/// Only the first four sections are required; the optional ones default to null, so readers must
/// handle their absence.
/// </summary>
public sealed record RadarSettings(
    AzureDevOpsSettings AzureDevOps,
    GenAiSettings GenAi,
    OutputSettings Output,
    ReviewLimitSettings ReviewLimits,
    ReviewPackContextSettings? ReviewPackContext = null,
    SourceControlSettings? SourceControl = null,
    CommentPostingSettings? CommentPosting = null,
    SourceControlProviderType? SelectedSourceKind = null,
    MonitoringSettings? Monitoring = null);

public sealed record AzureDevOpsSettings(
    string? OrganizationUrl,
    string? Project,
    IReadOnlyList<string> Repositories,
    IReadOnlyList<string> ExcludedRepositories,
    IReadOnlyList<string> DefaultTargetBranches,
    ReviewerMode ReviewerMode,
    string? ReviewerDisplayNameOrEmail,
    string? TeamName,
    int PageSize,
    int RequestTimeoutSeconds);

public sealed record GenAiSettings(
    string DefaultProviderName,
    IReadOnlyList<GenAiProviderSettings> Providers);
