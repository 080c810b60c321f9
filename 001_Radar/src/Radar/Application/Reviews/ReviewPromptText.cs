using System.Text;
using Radar.Domain.PullRequests;

namespace Radar.Application.Reviews;

/// <summary>
/// The prompt pieces the review and author-opinion requests write alike: the answer-shape rule, the
/// pull request facts and the list of files left out.
/// </summary>
internal static class ReviewPromptText
{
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

        if (!string.IsNullOrWhiteSpace(details.SourceBranch) || !string.IsNullOrWhiteSpace(details.TargetBranch))
        {
            user.AppendLine($"Branches: {details.SourceBranch} -> {details.TargetBranch}");
        }

        if (!string.IsNullOrWhiteSpace(details.Description))
        {
            user.AppendLine("Description:");
            user.AppendLine(details.Description.Trim());
        }
    }

    public static void AppendExcludedFiles(StringBuilder user, string heading, IReadOnlyList<FileChangeContext> excludedFiles)
    {
        user.AppendLine(heading);
        foreach (var file in excludedFiles)
        {
            user.AppendLine($"- {file.Path}: {file.ExclusionDetail ?? file.ExclusionReason?.ToString() ?? "excluded"}");
        }
    }
}
