/*
 * Holds the prompt pieces that more than one request builder writes the same way: the answer-shape
 * rule, the pull request header lines, the excluded-file list and the final model request. The
 * Append methods add lines to a StringBuilder the caller owns, so their place in the message
 * depends on when the caller calls them. ModelRequest then turns the finished system and user
 * builders into the two messages, adding a small metadata dictionary.
 */
using System.Globalization;
using System.Text;
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Application.Reviews;

/// <summary>
/// The prompt pieces the review and author-opinion requests write alike: the answer-shape rule, the
/// pull request facts, the list of files left out and the model request itself.
/// </summary>
internal static class ReviewPromptText
{
    /// <summary>
    /// Either way the model is asked for one JSON object in the given shape. The flag only changes
    /// whether prose and a code fence are allowed around it.
    /// </summary>
    public static string AnswerShapeRule(bool preferJson)
        => preferJson
            ? "Answer with one JSON object only, no prose and no code fence, in this shape:"
            : "Answer with one JSON object in this shape (a ```json fence is fine):";

    public static void AppendPullRequest(StringBuilder user, PullRequestDetails details)
    {
        user.AppendLine($"Pull request: {details.Ref.PullRequestId}");
        user.AppendLine($"Title: {details.Title}");
        user.AppendLine($"Repository: {details.Ref.RepositoryName}");
        if (!string.IsNullOrWhiteSpace(details.AuthorDisplayName))
        {
            user.AppendLine($"Author: {details.AuthorDisplayName}");
        }

        // The line is written when either branch is set, so one side can be empty, for example
        // "Branches: feature/x -> ".
        if (!string.IsNullOrWhiteSpace(details.SourceBranch) || !string.IsNullOrWhiteSpace(details.TargetBranch))
        {
            user.AppendLine($"Branches: {details.SourceBranch} -> {details.TargetBranch}");
        }

        if (!string.IsNullOrWhiteSpace(details.Description))
        {
            user.AppendLine("Description:");
            // Trimming removes leading and trailing blank lines, so the description does not add
            // gaps to the message.
            user.AppendLine(details.Description.Trim());
        }
    }

    public static void AppendExcludedFiles(StringBuilder user, string heading, IReadOnlyList<FileChangeContext> excludedFiles)
    {
        user.AppendLine(heading);
        foreach (var file in excludedFiles)
        {
            // The reason shown falls back in order: ExclusionDetail, then the name of
            // ExclusionReason, then "excluded" when both are null.
            user.AppendLine($"- {file.Path}: {file.ExclusionDetail ?? file.ExclusionReason?.ToString() ?? "excluded"}");
        }
    }

    /// <summary>The system and user messages for the provider's model, with the workflow, the pull request and one more entry in the metadata.</summary>
    public static ReviewModelRequest ModelRequest(
        string providerName,
        string model,
        int? maxOutputTokens,
        decimal? temperature,
        bool preferJson,
        StringBuilder system,
        StringBuilder user,
        string workflow,
        PullRequestDetails details,
        string metadataKey,
        string metadataValue)
        => new(
            ProviderName: providerName,
            Model: model,
            Messages:
            [
                new ReviewModelMessage("system", system.ToString()),
                new ReviewModelMessage("user", user.ToString())
            ],
            MaxOutputTokens: maxOutputTokens,
            Temperature: temperature,
            PreferJson: preferJson,
            Metadata: new Dictionary<string, string>
            {
                ["workflow"] = workflow,
                ["pullRequestId"] = details.Ref.PullRequestId.ToString(CultureInfo.InvariantCulture),
                ["pullRequestTitle"] = details.Title,
                [metadataKey] = metadataValue
            });
}
