/*
 * Immutable value record that summarizes one collected pull request context, including its
 * repository identity, file and change counts, warning and error flags, truncation and collection
 * time.
 */
using System;

namespace Radar.Domain.PullRequests;

/// <summary>
/// The nullable counts and iteration id can be left unset. Callers that omit the last two arguments
/// get AzureDevOps as the source and a null provider name.
/// </summary>
public sealed record PullRequestContextMetadata(
    string Organization,
    string Project,
    string RepositoryId,
    string RepositoryName,
    int PullRequestId,
    int TotalFiles,
    int IncludedFiles,
    int ExcludedFiles,
    int CommitCount,
    int IterationCount,
    int? SelectedIterationId,
    int? AddedLineCount,
    int? DeletedLineCount,
    int WarningCount,
    bool HasErrors,
    bool WasTruncated,
    string ApproximateSize,
    DateTimeOffset CollectedAt,
    PullRequestProviderSource Source = PullRequestProviderSource.AzureDevOps,
    string? SourceProviderName = null);
