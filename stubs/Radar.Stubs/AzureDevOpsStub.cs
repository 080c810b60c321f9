/*
 * Stands in for the Azure DevOps Services REST API (api-version 7.1) of one organization and
 * project: connectionData, Git repositories, active pull requests (x-ms-continuationtoken paging),
 * a pull request, its commits, iterations and iteration changes, item content by path and version,
 * and comment threads, which POST stores in memory so a later GET lists them. Every call needs a
 * Basic authorization header whose password is a personal access token from the data.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Radar.Stubs;

internal static class AzureDevOpsStub
{
    private static readonly string[] ThreadStatuses = ["unknown", "active", "fixed", "wontFix", "closed", "byDesign", "pending"];

    public static void Map(IEndpointRouteBuilder app, ProviderModel data)
    {
        // Posted threads live only in this dictionary, keyed by repository id and pull request
        // number, so they are lost when the process ends. The service, by contrast, keeps them.
        var threads = new ConcurrentDictionary<string, List<JsonObject>>();
        var lastThreadId = 0;
        var org = app.MapGroup("/{organization}").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (!string.Equals(request.RouteValues["organization"] as string, data.Data.Organization, StringComparison.OrdinalIgnoreCase))
                return Error(404, "The organization does not exist.");
            if (!Authorized(request, data))
            {
                context.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"Azure DevOps stand-in\"";
                return Error(401, "TF400813: Send a Basic authorization header with a valid personal access token.");
            }

            return await next(context);
        });

        // The answer here carries only authenticatedUser, whereas the service's connectionData
        // also returns fields such as authorizedUser and instanceId.
        org.MapGet("/_apis/connectionData", () => Json(new { authenticatedUser = Identity(data.AuthenticatedUser) }));

        var git = org.MapGroup("/{project}/_apis/git").AddEndpointFilter(async (context, next) =>
        {
            var project = context.HttpContext.Request.RouteValues["project"] as string;
            return data.Data.Project is { } known && (project!.Equals(known.Name, StringComparison.OrdinalIgnoreCase) || project.Equals(known.Id, StringComparison.OrdinalIgnoreCase))
                ? await next(context)
                : Error(404, $"TF200016: The following project does not exist: {project}.");
        });

        git.MapGet("/repositories", (HttpRequest request) =>
        {
            var value = data.Repositories.Select(repo => RepositoryJson(request, data, repo)).ToList();
            return Json(new { value, count = value.Count });
        });

        git.MapGet("/repositories/{repositoryId}/pullrequests", (HttpContext context, string repositoryId) =>
        {
            if (data.FindRepository(repositoryId) is not { } repo) return RepositoryNotFound(repositoryId);
            var query = context.Request.Query;
            string Criteria(string name) => query["searchCriteria." + name].ToString();
            var status = Criteria("status") is { Length: > 0 } s ? s : "active";
            var matches = repo.PullRequests
                .Where(pr => status.Equals("all", StringComparison.OrdinalIgnoreCase) || pr.Data.Status.Equals(status, StringComparison.OrdinalIgnoreCase))
                .Where(pr => Criteria("targetRefName") is not { Length: > 0 } t || RefName(pr.Data.TargetBranch).Equals(t, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(pr => pr.Number)
                .ToList();
            var top = StubHttp.QueryInt(context.Request, "$top") ?? 101;
            var skip = StubHttp.QueryInt(context.Request, "continuationToken") ?? 0;
            if (top < 1 || skip < 0) return Error(400, "Bad $top or continuation token.");
            var page = matches.Skip(skip).Take(top).ToList();
            if (skip + page.Count < matches.Count) context.Response.Headers["x-ms-continuationtoken"] = (skip + page.Count).ToString();
            return Json(new { value = page.Select(pr => PullRequestJson(context.Request, data, pr)).ToList(), count = page.Count });
        });

        const string pullRequest = "/repositories/{repositoryId}/pullrequests/{pullRequestId:int}";
        git.MapGet(pullRequest, (HttpRequest request, string repositoryId, int pullRequestId) =>
            WithPullRequest(data, repositoryId, pullRequestId, pr => Json(PullRequestJson(request, data, pr))));

        // In this stub each iteration is exactly one commit, so the list has one commit per
        // iteration and includeCommits adds a single commit. On the service, one push can bring
        // several commits into an iteration.
        git.MapGet(pullRequest + "/commits", (string repositoryId, int pullRequestId) =>
            WithPullRequest(data, repositoryId, pullRequestId, pr =>
                Json(new { value = Enumerable.Range(0, pr.IterationCount).Reverse().Select(i => CommitJson(data, pr, i)).ToList(), count = pr.IterationCount })));

        git.MapGet(pullRequest + "/iterations", (HttpRequest request, string repositoryId, int pullRequestId) =>
            WithPullRequest(data, repositoryId, pullRequestId, pr =>
            {
                var withCommits = request.Query["includeCommits"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                return Json(new { value = Enumerable.Range(1, pr.IterationCount).Select(id => IterationJson(data, pr, id, withCommits)).ToList(), count = pr.IterationCount });
            }));

        git.MapGet(pullRequest + "/iterations/{iterationId:int}/changes", (HttpRequest request, string repositoryId, int pullRequestId, int iterationId) =>
            WithPullRequest(data, repositoryId, pullRequestId, pr => IterationChanges(request, pr, iterationId)));

        git.MapGet(pullRequest + "/threads", (string repositoryId, int pullRequestId) =>
            WithPullRequest(data, repositoryId, pullRequestId, pr =>
            {
                var list = threads.GetOrAdd(Key(pr), _ => []);
                // Only threads posted to this stub are listed. The service also lists the system
                // threads it creates itself, for events such as votes or status changes.
                lock (list) return Json(new { value = list.ToList(), count = list.Count });
            }));

        git.MapPost(pullRequest + "/threads", async (HttpRequest request, string repositoryId, int pullRequestId) =>
        {
            if (data.FindRepository(repositoryId)?.PullRequests.FirstOrDefault(pr => pr.Number == pullRequestId) is not { } pr)
                return Error(404, $"TF401180: The requested pull request was not found: {pullRequestId}.");
            if (await StubHttp.ReadJsonAsync(request) is not { ValueKind: JsonValueKind.Object } body)
                return Error(400, "The request body must be a JSON comment thread.");
            if (ValidateThread(pr, body) is { } problem) return Error(400, problem);
            var thread = ThreadJson(request, data, pr, body, Interlocked.Increment(ref lastThreadId));
            var list = threads.GetOrAdd(Key(pr), _ => []);
            lock (list) list.Add(thread);
            return Json(thread);
        });

        git.MapGet("/repositories/{repositoryId}/items", (HttpRequest request, string repositoryId) =>
            data.FindRepository(repositoryId) is { } repo ? Item(request, repo) : RepositoryNotFound(repositoryId));
    }

    private static IResult IterationChanges(HttpRequest request, PullRequestModel pr, int iterationId)
    {
        var compareTo = StubHttp.QueryInt(request, "$compareTo") ?? 0;
        var top = StubHttp.QueryInt(request, "$top") ?? 100;
        var skip = StubHttp.QueryInt(request, "$skip") ?? 0;
        if (iterationId < 1 || iterationId > pr.IterationCount || compareTo < 0 || compareTo > pr.IterationCount)
            return Error(404, "The pull request iteration does not exist.");
        if (top < 1 || skip < 0) return Error(400, "Bad $top or $skip.");

        // A path keeps one tracking id across all iterations of the pull request.
        var tracked = pr.Data.Commits.SelectMany(c => c.Files.Keys).Distinct().Order(StringComparer.Ordinal).ToList();
        var changes = pr.Changes(compareTo, iterationId);
        var page = changes.Skip(skip).Take(top).Select((change, index) => new
        {
            changeTrackingId = tracked.IndexOf(change.Path) + 1,
            changeId = skip + index + 1,
            item = new
            {
                objectId = change.NewContent is null ? null : StubText.BlobId(change.NewContent),
                originalObjectId = change.OldContent is null ? null : StubText.BlobId(change.OldContent),
                path = "/" + change.Path
            },
            changeType = change.Kind.ToString().ToLowerInvariant()
        }).ToList();
        var more = skip + page.Count < changes.Count;
        return Json(new { changeEntries = page, nextSkip = more ? skip + page.Count : 0, nextTop = more ? top : 0 });
    }

    private static IResult Item(HttpRequest request, RepositoryModel repo)
    {
        var query = request.Query;
        var path = query["path"].ToString().TrimStart('/');
        var version = query["versionDescriptor.version"].ToString();
        var versionType = query["versionDescriptor.versionType"].ToString();
        if (path.Length == 0) return Error(400, "The path query parameter is required.");
        if (versionType.Equals("commit", StringComparison.OrdinalIgnoreCase) && !version.All(char.IsAsciiHexDigit))
            return Error(400, $"'{version}' is not a commit id.");
        if (repo.Resolve(version) is not { } resolved)
            return Error(404, $"TF401175: The version {version} could not be resolved in {repo.Data.Name}.");
        if (!resolved.Files.TryGetValue(path, out var content))
            return Error(404, $"TF401174: The item '/{path}' could not be found in {repo.Data.Name} at version {resolved.CommitId}.");

        var format = query["$format"].ToString();
        var accept = request.Headers.Accept.ToString();
        if (format is "text" or "octetStream" || (format.Length == 0 && !accept.Contains("json") && (accept.Contains("text/plain") || accept.Contains("octet-stream"))))
            return Results.Text(content, format == "octetStream" ? "application/octet-stream" : "text/plain; charset=utf-8");
        // contentMetadata always reports UTF-8 (65001), text/plain and isBinary false, whatever
        // the file holds. The service detects the encoding and binary content.
        return Json(new
        {
            objectId = StubText.BlobId(content),
            gitObjectType = "blob",
            commitId = resolved.CommitId,
            path = "/" + path,
            content = query["includeContent"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ? content : null,
            contentMetadata = query["includeContentMetadata"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)
                ? new { encoding = 65001, contentType = "text/plain", fileName = Path.GetFileName(path), extension = Path.GetExtension(path), isBinary = false }
                : null
        });
    }

    private static string? ValidateThread(PullRequestModel pr, JsonElement body)
    {
        if (!body.TryGetProperty("comments", out var comments) || comments.ValueKind != JsonValueKind.Array || comments.GetArrayLength() == 0
            || comments.EnumerateArray().Any(c => string.IsNullOrWhiteSpace(StubHttp.String(c, "content"))))
            return "A thread needs at least one comment, and every comment needs content.";
        if (!body.TryGetProperty("threadContext", out var context) || context.ValueKind != JsonValueKind.Object) return null;

        var path = StubHttp.String(context, "filePath")?.TrimStart('/');
        if (string.IsNullOrEmpty(path)) return "threadContext.filePath is required.";
        pr.Head.TryGetValue(path, out var right);
        pr.StateAt(0).TryGetValue(path, out var left);
        if (right is null && left is null) return $"The file '/{path}' is not part of pull request {pr.Number}.";
        foreach (var (side, content) in new[] { ("right", right), ("left", left) })
            foreach (var end in new[] { "FileStart", "FileEnd" })
                if (context.TryGetProperty(side + end, out var position) && position.ValueKind == JsonValueKind.Object
                    && (StubHttp.Int(position, "line") is not { } line || line < 1 || line > (content?.Count(ch => ch == '\n') ?? 0)))
                    return $"The {side}-side line range is outside the file '/{path}'.";
        return null;
    }

    private static JsonObject ThreadJson(HttpRequest request, ProviderModel data, PullRequestModel pr, JsonElement body, int id)
    {
        var now = DateTime.UtcNow;
        var comments = new JsonArray();
        foreach (var comment in body.GetProperty("comments").EnumerateArray())
        {
            comments.Add(new JsonObject
            {
                ["id"] = comments.Count + 1,
                ["parentCommentId"] = StubHttp.Int(comment, "parentCommentId") ?? 0,
                ["author"] = JsonSerializer.SerializeToNode(Identity(data.AuthenticatedUser), StubHttp.Verbatim),
                ["content"] = StubHttp.String(comment, "content"),
                ["publishedDate"] = now,
                ["commentType"] = StubHttp.Int(comment, "commentType") switch { 2 => "codeChange", 3 => "system", _ => "text" }
            });
        }

        var status = body.TryGetProperty("status", out var s) ? s : default;
        var thread = new JsonObject
        {
            ["id"] = id,
            ["publishedDate"] = now,
            ["lastUpdatedDate"] = now,
            ["comments"] = comments,
            ["status"] = status.ValueKind == JsonValueKind.Number && s.GetInt32() is >= 0 and < 7 ? ThreadStatuses[s.GetInt32()]
                : status.ValueKind == JsonValueKind.String ? s.GetString() : "active",
            ["isDeleted"] = false,
            ["_links"] = new JsonObject
            {
                ["self"] = new JsonObject { ["href"] = $"{PullRequestUrl(request, data, pr)}/threads/{id}" },
                ["web"] = new JsonObject { ["href"] = $"{WebUrl(request, data, pr)}?discussionId={id}" }
            }
        };
        if (body.TryGetProperty("threadContext", out var context) && context.ValueKind == JsonValueKind.Object)
        {
            thread["threadContext"] = JsonNode.Parse(context.GetRawText());
            thread["threadContext"]!["filePath"] = "/" + StubHttp.String(context, "filePath")!.TrimStart('/');
        }

        return thread;
    }

    private static object PullRequestJson(HttpRequest request, ProviderModel data, PullRequestModel pr) => new
    {
        repository = new { id = pr.Repository.Data.Id, name = pr.Repository.Data.Name, url = RepositoryUrl(request, data, pr.Repository) },
        pullRequestId = pr.Number,
        status = pr.Data.Status,
        createdBy = Identity(data.Person(pr.Data.AuthorId)),
        creationDate = pr.Data.CreatedAt.UtcDateTime,
        closedDate = pr.Data.ClosedAt?.UtcDateTime,
        title = pr.Data.Title,
        description = pr.Data.Description,
        sourceRefName = RefName(pr.Data.SourceBranch),
        targetRefName = RefName(pr.Data.TargetBranch),
        isDraft = pr.Data.IsDraft,
        lastMergeSourceCommit = new { commitId = pr.HeadCommit },
        lastMergeTargetCommit = new { commitId = pr.BaseCommit },
        reviewers = (pr.Data.Reviewers ?? []).Select(reviewer => data.Person(reviewer.Id) is var person ? new
        {
            id = person.Id,
            displayName = person.DisplayName,
            uniqueName = person.UniqueName,
            vote = reviewer.Vote,
            isRequired = reviewer.IsRequired ? true : (bool?)null,
            isContainer = reviewer.IsContainer ? true : (bool?)null
        } : null).ToList(),
        url = PullRequestUrl(request, data, pr),
        _links = new { web = new { href = WebUrl(request, data, pr) } }
    };

    private static object IterationJson(ProviderModel data, PullRequestModel pr, int id, bool withCommits) => new
    {
        id,
        description = pr.Data.Commits[id - 1].Message,
        author = Identity(data.Person(pr.Data.AuthorId)),
        createdDate = (pr.Data.Commits[id - 1].CreatedAt > pr.Data.CreatedAt ? pr.Data.Commits[id - 1].CreatedAt : pr.Data.CreatedAt).UtcDateTime,
        sourceRefCommit = new { commitId = pr.CommitIds[id - 1] },
        targetRefCommit = new { commitId = pr.BaseCommit },
        commonRefCommit = new { commitId = pr.BaseCommit },
        reason = id == 1 ? "create" : "push",
        commits = withCommits ? new[] { CommitJson(data, pr, id - 1) } : null
    };

    private static object CommitJson(ProviderModel data, PullRequestModel pr, int index)
    {
        var author = data.Person(pr.Data.AuthorId);
        var signature = new { name = author.DisplayName, email = author.UniqueName, date = pr.Data.Commits[index].CreatedAt.UtcDateTime };
        return new { commitId = pr.CommitIds[index], author = signature, committer = signature, comment = pr.Data.Commits[index].Message };
    }

    private static object RepositoryJson(HttpRequest request, ProviderModel data, RepositoryModel repo) => new
    {
        id = repo.Data.Id,
        name = repo.Data.Name,
        url = RepositoryUrl(request, data, repo),
        project = new { id = data.Data.Project?.Id, name = data.Data.Project?.Name },
        defaultBranch = RefName(repo.Data.DefaultBranch),
        webUrl = $"{StubHttp.BaseUrl(request)}/{data.Data.Organization}/{data.Data.Project?.Name}/_git/{repo.Data.Name}",
        isDisabled = repo.Data.IsDisabled
    };

    private static object Identity(PersonData person) => new { id = person.Id, displayName = person.DisplayName, uniqueName = person.UniqueName };

    private static IResult WithPullRequest(ProviderModel data, string repositoryId, int pullRequestId, Func<PullRequestModel, IResult> action) =>
        data.FindRepository(repositoryId) is not { } repo ? RepositoryNotFound(repositoryId)
        : repo.PullRequests.FirstOrDefault(pr => pr.Number == pullRequestId) is { } pr ? action(pr)
        : Error(404, $"TF401180: The requested pull request was not found: {pullRequestId}.");

    private static bool Authorized(HttpRequest request, ProviderModel data)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            return data.AcceptsToken(pair[(pair.IndexOf(':') + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string Key(PullRequestModel pr) => pr.Repository.Data.Id + "/" + pr.Number;

    private static string RefName(string branch) => branch.StartsWith("refs/", StringComparison.OrdinalIgnoreCase) ? branch : "refs/heads/" + branch;

    private static string RepositoryUrl(HttpRequest request, ProviderModel data, RepositoryModel repo) =>
        $"{StubHttp.BaseUrl(request)}/{data.Data.Organization}/{data.Data.Project?.Id}/_apis/git/repositories/{repo.Data.Id}";

    private static string PullRequestUrl(HttpRequest request, ProviderModel data, PullRequestModel pr) =>
        $"{RepositoryUrl(request, data, pr.Repository)}/pullRequests/{pr.Number}";

    private static string WebUrl(HttpRequest request, ProviderModel data, PullRequestModel pr) =>
        $"{StubHttp.BaseUrl(request)}/{data.Data.Organization}/{Uri.EscapeDataString(data.Data.Project?.Name ?? "")}/_git/{Uri.EscapeDataString(pr.Repository.Data.Name)}/pullrequest/{pr.Number}";

    private static IResult Json(object value) => Results.Json(value, StubHttp.VerbatimOmitNulls);

    /// <summary>
    /// Every error gets the same typeKey and errorCode 0, whereas the service's typeKey names the
    /// specific exception.
    /// </summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new { message, typeKey = "AzureDevOpsStandInException", errorCode = 0 }, StubHttp.Verbatim, statusCode: status);

    private static IResult RepositoryNotFound(string id) =>
        Error(404, $"TF401019: The Git repository {id} does not exist or you do not have permission to read it.");
}
