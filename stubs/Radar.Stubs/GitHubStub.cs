/*
 * Stands in for the GitHub REST API (read-only) of one organization: the authenticated user,
 * repository lists, a repository, pull requests by state, a pull request and its files (unified
 * patches computed from the data), commits and reviews, and file contents at a ref (base64). Lists
 * page with per_page/page and a Link header. Calls need a bearer token from the data.
 */
using System.Text;

namespace Radar.Stubs;

/// <summary>
/// Serves read-only GitHub-shaped JSON for one organization's repositories and pull requests from
/// ProviderModel. An endpoint filter checks the token before any route runs. List routes share Page
/// for paging, and PullRequestJson, RepositoryJson and User build the nested objects reused across
/// routes.
/// </summary>
internal static class GitHubStub
{
    public static void Map(IEndpointRouteBuilder app, ProviderModel data)
    {
        // Every route here needs a bearer or token header, while GitHub answers many read calls
        // without authentication.
        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
                : header.StartsWith("token ", StringComparison.OrdinalIgnoreCase) ? header[6..].Trim() : null;
            return token is null ? Error(401, "Requires authentication") : !data.AcceptsToken(token) ? Error(401, "Bad credentials") : await next(context);
        });

        api.MapGet("/user", (HttpRequest request) => Json(new
        {
            login = data.AuthenticatedUser.Login,
            id = long.Parse(data.AuthenticatedUser.Id),
            type = data.AuthenticatedUser.Type,
            html_url = $"{StubHttp.BaseUrl(request)}/{data.AuthenticatedUser.Login}",
            name = data.AuthenticatedUser.DisplayName,
            email = data.AuthenticatedUser.UniqueName
        }));

        // Only the one organization's repositories are listed, not every repository the user can
        // reach.
        api.MapGet("/user/repos", (HttpContext context) => Repositories(context, data, data.Data.Organization));
        api.MapGet("/orgs/{owner}/repos", (HttpContext context, string owner) => Repositories(context, data, owner));
        api.MapGet("/users/{owner}/repos", (HttpContext context, string owner) => Repositories(context, data, owner));

        api.MapGet("/repos/{owner}/{repo}", (HttpRequest request, string owner, string repo) =>
            Find(data, owner, repo) is { } found ? Json(RepositoryJson(request, data, found)) : NotFound());

        api.MapGet("/repos/{owner}/{repo}/pulls", (HttpContext context, string owner, string repo) =>
        {
            if (Find(data, owner, repo) is not { } found) return NotFound();
            var query = context.Request.Query;
            var state = query["state"].ToString() is { Length: > 0 } s ? s : "open";
            if (state is not ("open" or "closed" or "all")) return Error(422, "Validation Failed");
            var baseBranch = query["base"].ToString();
            var matches = found.PullRequests
                .Where(pr => state == "all" || State(pr) == state)
                .Where(pr => baseBranch.Length == 0 || pr.Data.TargetBranch.Equals(baseBranch, StringComparison.OrdinalIgnoreCase))
                .OrderBy(pr => query["sort"] == "updated" ? pr.UpdatedAt : pr.Data.CreatedAt)
                .ToList();
            // Any direction but asc gives newest first, even with sort=updated, where GitHub
            // defaults to ascending. Sort values other than updated fall back to creation time.
            if (query["direction"] != "asc") matches.Reverse();
            return Json(Page(context, matches).Select(pr => PullRequestJson(context.Request, data, pr, detailed: false)));
        });

        const string pull = "/repos/{owner}/{repo}/pulls/{number:int}";
        api.MapGet(pull, (HttpRequest request, string owner, string repo, int number) =>
            FindPull(data, owner, repo, number) is { } pr ? Json(PullRequestJson(request, data, pr, detailed: true)) : NotFound());

        api.MapGet(pull + "/files", (HttpContext context, string owner, string repo, int number) =>
            FindPull(data, owner, repo, number) is not { } pr ? NotFound() : Json(Page(context, pr.Changes(0, pr.IterationCount)).Select(change =>
            {
                var diff = LineDiff.Unified(change.OldContent, change.NewContent);
                return new
                {
                    sha = StubText.BlobId(change.NewContent ?? change.OldContent!),
                    filename = change.Path,
                    status = change.Kind switch { FileChangeKind.Add => "added", FileChangeKind.Delete => "removed", _ => "modified" },
                    additions = diff.Additions,
                    deletions = diff.Deletions,
                    changes = diff.Additions + diff.Deletions,
                    patch = diff.Patch
                };
            })));

        api.MapGet(pull + "/commits", (HttpContext context, string owner, string repo, int number) =>
        {
            if (FindPull(data, owner, repo, number) is not { } pr) return NotFound();
            var author = data.Person(pr.Data.AuthorId);
            return Json(Page(context, Enumerable.Range(0, pr.IterationCount).ToList()).Select(i => new
            {
                sha = pr.CommitIds[i],
                commit = new
                {
                    author = new { name = author.DisplayName, email = author.UniqueName, date = pr.Data.Commits[i].CreatedAt.UtcDateTime },
                    message = pr.Data.Commits[i].Message
                },
                author = User(context.Request, author),
                parents = new[] { new { sha = i == 0 ? pr.BaseCommit : pr.CommitIds[i - 1] } }
            }));
        });

        api.MapGet(pull + "/reviews", (HttpContext context, string owner, string repo, int number) =>
        {
            if (FindPull(data, owner, repo, number) is not { } pr) return NotFound();
            var reviews = (pr.Data.Reviews ?? []).OrderBy(review => review.SubmittedAt).ToList();
            return Json(Page(context, reviews).Select(review => new
            {
                id = PullId(pr) * 100 + reviews.IndexOf(review) + 1,
                user = User(context.Request, data.Person(review.UserId)),
                body = review.Body ?? "",
                state = review.State.ToUpperInvariant(),
                submitted_at = review.SubmittedAt.UtcDateTime,
                // The head commit at the time of the review.
                commit_id = pr.Data.Commits.FindLastIndex(c => c.CreatedAt <= review.SubmittedAt) is var at and >= 0 ? pr.CommitIds[at] : pr.HeadCommit
            }));
        });

        api.MapGet("/repos/{owner}/{repo}/contents/{**path}", (HttpRequest request, string owner, string repo, string? path) =>
        {
            if (Find(data, owner, repo) is not { } found) return NotFound();
            var reference = request.Query["ref"].ToString();
            if (found.Resolve(reference) is not { } resolved) return Error(404, $"No commit found for the ref {reference}");
            var filePath = (path ?? "").Trim('/');
            // A path that names a folder gives 404 here, whereas GitHub lists the folder's
            // entries.
            if (!resolved.Files.TryGetValue(filePath, out var content)) return NotFound();
            if (request.Headers.Accept.ToString().Contains("application/vnd.github.raw", StringComparison.OrdinalIgnoreCase))
                return Results.Text(content, "application/vnd.github.raw; charset=utf-8");
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
            return Json(new
            {
                type = "file",
                encoding = "base64",
                size = Encoding.UTF8.GetByteCount(content),
                name = Path.GetFileName(filePath),
                path = filePath,
                content = string.Concat(base64.Chunk(60).Select(chunk => new string(chunk) + "\n")),
                sha = StubText.BlobId(content)
            });
        });
    }

    private static IResult Repositories(HttpContext context, ProviderModel data, string owner) =>
        owner.Equals(data.Data.Organization, StringComparison.OrdinalIgnoreCase)
            ? Json(Page(context, data.Repositories.OrderBy(repo => repo.Data.Name).ToList()).Select(repo => RepositoryJson(context.Request, data, repo)))
            : NotFound();

    private static Dictionary<string, object?> PullRequestJson(HttpRequest request, ProviderModel data, PullRequestModel pr, bool detailed)
    {
        var reviews = pr.Data.Reviews ?? [];
        var json = new Dictionary<string, object?>
        {
            ["id"] = PullId(pr),
            ["node_id"] = Convert.ToBase64String(Encoding.UTF8.GetBytes($"PullRequest{PullId(pr)}")),
            ["number"] = pr.Number,
            ["state"] = State(pr),
            ["title"] = pr.Data.Title,
            ["user"] = User(request, data.Person(pr.Data.AuthorId)),
            ["body"] = pr.Data.Description,
            ["created_at"] = pr.Data.CreatedAt.UtcDateTime,
            ["updated_at"] = pr.UpdatedAt.UtcDateTime,
            ["closed_at"] = pr.Data.ClosedAt?.UtcDateTime,
            ["html_url"] = $"{StubHttp.BaseUrl(request)}/{data.Data.Organization}/{pr.Repository.Data.Name}/pull/{pr.Number}",
            // GitHub drops a reviewer from the request list once they have reviewed.
            ["requested_reviewers"] = (pr.Data.Reviewers ?? []).Where(r => reviews.All(review => review.UserId != r.Id)).Select(r => User(request, data.Person(r.Id))).ToList(),
            ["head"] = Branch(request, data, pr, pr.Data.SourceBranch, pr.HeadCommit),
            ["base"] = Branch(request, data, pr, pr.Data.TargetBranch, pr.BaseCommit),
            ["draft"] = pr.Data.IsDraft
        };
        if (!detailed) return json;

        var diffs = pr.Changes(0, pr.IterationCount).Select(change => LineDiff.Unified(change.OldContent, change.NewContent)).ToList();
        var blocked = reviews.GroupBy(review => review.UserId).Any(g => g.MaxBy(review => review.SubmittedAt)!.State == "CHANGES_REQUESTED");
        // Only draft, blocked and clean are produced; GitHub also reports states such as dirty,
        // behind or unstable.
        json["mergeable_state"] = pr.Data.IsDraft ? "draft" : blocked ? "blocked" : "clean";
        json["commits"] = pr.IterationCount;
        json["additions"] = diffs.Sum(diff => diff.Additions);
        json["deletions"] = diffs.Sum(diff => diff.Deletions);
        json["changed_files"] = diffs.Count;
        return json;
    }

    private static object Branch(HttpRequest request, ProviderModel data, PullRequestModel pr, string branch, string sha) =>
        new { label = $"{data.Data.Organization}:{branch}", @ref = branch, sha, repo = RepositoryJson(request, data, pr.Repository) };

    /// <summary>
    /// private is always true and archived always false here, unlike GitHub, which reports each
    /// repository's own settings.
    /// </summary>
    private static object RepositoryJson(HttpRequest request, ProviderModel data, RepositoryModel repo) => new
    {
        id = long.Parse(repo.Data.Id),
        name = repo.Data.Name,
        full_name = $"{data.Data.Organization}/{repo.Data.Name}",
        owner = User(request, data.Data.People.FirstOrDefault(p => p.Login == data.Data.Organization) ?? new PersonData("0", data.Data.Organization, Login: data.Data.Organization, Type: "Organization")),
        @private = true,
        html_url = $"{StubHttp.BaseUrl(request)}/{data.Data.Organization}/{repo.Data.Name}",
        default_branch = repo.Data.DefaultBranch,
        archived = false,
        disabled = repo.Data.IsDisabled
    };

    private static object User(HttpRequest request, PersonData person) =>
        new { login = person.Login, id = long.TryParse(person.Id, out var id) ? id : 0, type = person.Type, html_url = $"{StubHttp.BaseUrl(request)}/{person.Login}" };

    /// <summary>GitHub paging: per_page (default 30, at most 100), page from 1, next/last in a Link header.</summary>
    private static List<T> Page<T>(HttpContext context, IReadOnlyList<T> items)
    {
        var perPage = Math.Clamp(StubHttp.QueryInt(context.Request, "per_page") ?? 30, 1, 100);
        var page = Math.Max(1, StubHttp.QueryInt(context.Request, "page") ?? 1);
        var last = Math.Max(1, (items.Count + perPage - 1) / perPage);
        // Only next and last links are sent; GitHub also sends prev and first once the page is
        // past 1.
        if (page < last)
        {
            var request = context.Request;
            var query = string.Concat(request.Query.Where(pair => pair.Key != "page").Select(pair => $"{pair.Key}={Uri.EscapeDataString(pair.Value.ToString())}&"));
            var url = $"{StubHttp.BaseUrl(request)}{request.Path}?{query}page=";
            context.Response.Headers.Link = $"<{url}{page + 1}>; rel=\"next\", <{url}{last}>; rel=\"last\"";
        }

        return items.Skip((page - 1) * perPage).Take(perPage).ToList();
    }

    private static string State(PullRequestModel pr) => pr.Data.Status.Equals("open", StringComparison.OrdinalIgnoreCase) ? "open" : "closed";

    private static long PullId(PullRequestModel pr) => long.Parse(pr.Repository.Data.Id) * 1000 + pr.Number;

    private static RepositoryModel? Find(ProviderModel data, string owner, string repo) =>
        owner.Equals(data.Data.Organization, StringComparison.OrdinalIgnoreCase)
            ? data.Repositories.FirstOrDefault(r => r.Data.Name.Equals(repo, StringComparison.OrdinalIgnoreCase))
            : null;

    private static PullRequestModel? FindPull(ProviderModel data, string owner, string repo, int number) =>
        Find(data, owner, repo)?.PullRequests.FirstOrDefault(pr => pr.Number == number);

    private static IResult Json(object value) => Results.Json(value, StubHttp.Verbatim);

    private static IResult Error(int status, string message) => Results.Json(new { message }, StubHttp.Verbatim, statusCode: status);

    private static IResult NotFound() => Error(404, "Not Found");
}
