/*
 * Posts one planned comment as a new pull request thread. A pull-request-level item has no thread
 * context; a file or line item gets one from its target (or the prepared context JSON when the
 * plan carries it). Every failure comes back as a failed response rather than an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsCommentPostingClient : ISourceControlCommentPostingClient
{
    private const string ProviderName = "Azure DevOps";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, for both the
    /// thread body written here and the thread reply read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAzureDevOpsAuthenticator _authenticator;
    private readonly ISettingsService _settingsService;
    private readonly ISecretStore _secretStore;

    public AzureDevOpsCommentPostingClient(HttpClient httpClient, IAzureDevOpsAuthenticator authenticator, ISettingsService settingsService, ISecretStore secretStore)
    {
        _httpClient = httpClient;
        _authenticator = authenticator;
        _settingsService = settingsService;
        _secretStore = secretStore;
    }

    public SourceControlProviderType SourceProviderType => SourceControlProviderType.AzureDevOps;

    /// <summary>
    /// Answers without any network call. Only IsPostingEnabled varies: the five other flags are
    /// always true, and the reasons list holds its single message exactly when posting is off.
    /// </summary>
    public Task<CommentPostingCapability> GetCapabilityAsync(PullRequestRef pullRequest, CommentPostingSettings settings, CancellationToken cancellationToken) =>
        Task.FromResult(new CommentPostingCapability(
            ProviderName, SourceProviderType, settings.IsPostingEnabled, true, true, true, true, true,
            settings.IsPostingEnabled ? [] : ["Comment posting is turned off in Settings → Comment posting."]));

    /// <summary>
    /// The thread body is built first, so unsupported targets and malformed stored context fail
    /// before any settings, secret or network work. Only then does it resolve the connection, post,
    /// and turn the created thread into a PostedCommentRef.
    /// </summary>
    public async Task<SourceControlCommentPostingResponse> PostCommentAsync(PullRequestRef pullRequest, CommentPostingPlanItem item, CancellationToken cancellationToken)
    {
        var target = item.Target;
        if (target.Kind == CommentPostingTargetKind.Unsupported) return Failed("ADO-TARGET-UNSUPPORTED", "This comment has no target Azure DevOps can post to.");

        // Holds a single root comment (parentCommentId 0) whose content is the preview text.
        // threadContext is added below only when ThreadContext returns one, so pull-request-level
        // threads go out without it.
        var thread = new JsonObject
        {
            ["comments"] = new JsonArray(new JsonObject { ["parentCommentId"] = 0, ["content"] = item.PreviewText, ["commentType"] = 1 }),
            ["status"] = 1,
        };
        // Only parsing stored context JSON can throw here. It is caught on its own so it reports
        // ADO-THREAD-CONTEXT instead of the generic posting code below.
        try
        {
            if (ThreadContext(target) is { } context) thread["threadContext"] = context;
        }
        catch (JsonException ex)
        {
            return Failed("ADO-THREAD-CONTEXT", $"The comment's thread context is not valid JSON: {ex.Message}");
        }

        try
        {
            var connection = await AzureDevOpsRest.ResolveConnectionAsync(pullRequest, _settingsService, _secretStore, cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, AzureDevOpsRest.PullRequestUri(connection, pullRequest, $"pullRequests/{pullRequest.PullRequestId}/threads"))
            {
                Content = JsonContent.Create(thread, options: JsonOptions)
            };
            using var response = await AzureDevOpsRest.SendAsync(_httpClient, _authenticator, connection, request, cancellationToken);
            var posted = await response.Content.ReadFromJsonAsync<CommentThreadDto>(JsonOptions, cancellationToken)
                ?? throw new JsonException("Azure DevOps returned an empty thread.");

            // Used only when the reference carries no web URL. It joins the organization URL
            // without its trailing slash, the escaped project (for example "My Proj" becomes
            // "My%20Proj"), _git, the escaped repository name (or the ID when the name is blank),
            // pullrequest, and the number.
            var pullRequestUrl = pullRequest.WebUrl
                ?? $"{connection.OrganizationUrl.TrimEnd('/')}/{Uri.EscapeDataString(connection.Project)}/_git/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(pullRequest.RepositoryName) ? pullRequest.RepositoryId : pullRequest.RepositoryName)}/pullrequest/{pullRequest.PullRequestId}";
            // Prefers the thread's own web link. Otherwise it appends discussionId with '&' if the
            // URL already has a query and '?' if not, so thread 7 on a plain URL gives
            // "...pullrequest/42?discussionId=7".
            var webUrl = posted.Links?.Web?.Href ?? pullRequestUrl + (pullRequestUrl.Contains('?') ? "&" : "?") + "discussionId=" + posted.Id;
            // The comment ID falls back to 1 when the reply lists no comments. The file path is
            // dropped for pull-request-level targets and the line number is kept only for
            // line-level ones, so the reference matches the target kind.
            var comment = new PostedCommentRef(
                ProviderName, SourceProviderType, pullRequest.RepositoryId, pullRequest.RepositoryName, pullRequest.PullRequestId,
                posted.Id.ToString(), (posted.Comments?.FirstOrDefault()?.Id ?? 1).ToString(), webUrl,
                target.Kind, target.Kind == CommentPostingTargetKind.PullRequestLevel ? null : target.FilePath,
                target.Kind == CommentPostingTargetKind.LineLevel ? target.LineNumber : null, DateTimeOffset.UtcNow);
            return new SourceControlCommentPostingResponse(true, comment, null, null, []);
        }
        catch (InvalidOperationException ex)
        {
            // Covers configuration failures such as the missing-PAT error from
            // ResolveConnectionAsync, reported as ADO-CONFIG with the exception's own message.
            return Failed("ADO-CONFIG", ex.Message);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller is not caught and propagates. Other failures,
            // timeouts included, get a mapped code and user message, falling back to
            // ADO-POST-FAILED and the raw message when MapException returns null.
            var error = AzureDevOpsPullRequestClient.MapException(ex);
            return Failed(error?.Code ?? "ADO-POST-FAILED", error?.UserMessage ?? ex.Message);
        }
    }

    /// <summary>
    /// Order of precedence: a pull-request-level target gets no context, and stored context JSON is
    /// used as given (parse errors reach the caller). Otherwise a path-only context is built, with
    /// a one-line range added for line targets. A blank path yields null, so the thread posts
    /// without context.
    /// </summary>
    private static JsonNode? ThreadContext(CommentPostingTarget target)
    {
        if (target.Kind == CommentPostingTargetKind.PullRequestLevel) return null;
        if (!string.IsNullOrWhiteSpace(target.AzureDevOpsThreadContextJson)) return JsonNode.Parse(target.AzureDevOpsThreadContextJson);
        if (string.IsNullOrWhiteSpace(target.FilePath)) return null;

        // Forces exactly one leading slash: " src/a.cs", "/src/a.cs" and "//src/a.cs" all become
        // "/src/a.cs".
        var context = new JsonObject { ["filePath"] = "/" + target.FilePath.Trim().TrimStart('/') };
        if (target.Kind == CommentPostingTargetKind.LineLevel && target.LineNumber is { } line)
        {
            context["rightFileStart"] = new JsonObject { ["line"] = line, ["offset"] = 1 };
            context["rightFileEnd"] = new JsonObject { ["line"] = line, ["offset"] = 1 };
        }

        return context;
    }

    /// <summary>
    /// A failure carries no posted comment and an empty warning list.
    /// </summary>
    private static SourceControlCommentPostingResponse Failed(string code, string message) => new(false, null, code, message, []);
}
