/*
 * Stand-in data for the outside source-control servers (Azure DevOps, GitHub), read from
 * stubs/data/*.json. A repository's "files" are its target branch; each PR commit replaces whole
 * files (null deletes one), so every commit has a full state. Commit and blob ids are SHA-1 hashes
 * of the content (blob ids exactly as git computes them), so they are stable across runs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Radar.Stubs;

public sealed record PersonData(string Id, string DisplayName, string? UniqueName = null, string? Login = null, string Type = "User");
public sealed record RepositoryData(string Id, string Name, string DefaultBranch, Dictionary<string, string[]> Files, bool IsDisabled = false);
public sealed record ReviewerData(string Id, int Vote = 0, bool IsRequired = false, bool IsContainer = false);
public sealed record ReviewData(string UserId, string State, string? Body, DateTimeOffset SubmittedAt);
public sealed record CommitData(string Message, DateTimeOffset CreatedAt, Dictionary<string, string[]?> Files);

public sealed record PullRequestData(
    int Number, string Repository, string Title, string Status, string AuthorId, string SourceBranch, string TargetBranch,
    DateTimeOffset CreatedAt, List<CommitData> Commits, string? Description = null, bool IsDraft = false,
    DateTimeOffset? ClosedAt = null, List<ReviewerData>? Reviewers = null, List<ReviewData>? Reviews = null);

public sealed record ProjectData(string Id, string Name);

public sealed record ProviderData(
    string Organization, string AuthenticatedUserId, List<PersonData> People, List<RepositoryData> Repositories,
    List<PullRequestData> PullRequests, List<string>? Tokens = null, ProjectData? Project = null);

public sealed record ModelData(string Id, string Family, string ParameterSize, long SizeBytes);
public sealed record GenAiData(List<ModelData> Models, List<string>? ApiKeys = null, List<string>? AzureDeployments = null);

public enum FileChangeKind { Add, Edit, Delete }

public sealed record FileChange(string Path, FileChangeKind Kind, string? OldContent, string? NewContent);

/// <summary>A pull request's states: index 0 is the target branch, index k the state after commit k.</summary>
public sealed class PullRequestModel
{
    private readonly List<IReadOnlyDictionary<string, string>> _states = [];

    public PullRequestModel(PullRequestData data, RepositoryModel repository)
    {
        Data = data;
        Repository = repository;
        _states.Add(repository.BaseFiles);
        var ids = new List<string>();
        foreach (var commit in data.Commits)
        {
            var state = _states[^1].ToDictionary(StringComparer.Ordinal);
            foreach (var (path, lines) in commit.Files)
            {
                if (lines is null) state.Remove(path);
                else state[path] = StubText.Join(lines);
            }

            ids.Add(StubText.Sha1($"{(ids.Count == 0 ? repository.BaseCommit : ids[^1])}\n{commit.Message}\n{StubText.TreeDigest(state)}"));
            _states.Add(state);
        }

        CommitIds = ids;
    }

    public PullRequestData Data { get; }
    public RepositoryModel Repository { get; }
    public int Number => Data.Number;
    public IReadOnlyList<string> CommitIds { get; }
    public int IterationCount => CommitIds.Count;
    public string BaseCommit => Repository.BaseCommit;
    public string HeadCommit => CommitIds.Count == 0 ? BaseCommit : CommitIds[^1];
    public IReadOnlyDictionary<string, string> Head => _states[^1];

    public DateTimeOffset UpdatedAt => new[] { Data.CreatedAt, Data.ClosedAt ?? Data.CreatedAt }
        .Concat(Data.Commits.Select(c => c.CreatedAt)).Concat((Data.Reviews ?? []).Select(r => r.SubmittedAt)).Max();

    public IReadOnlyDictionary<string, string> StateAt(int index) => _states[index];

    public IReadOnlyList<FileChange> Changes(int fromIndex, int toIndex)
    {
        var (before, after) = (_states[fromIndex], _states[toIndex]);
        return before.Keys.Union(after.Keys).Order(StringComparer.Ordinal)
            .Select(path => (path, had: before.TryGetValue(path, out var old), has: after.TryGetValue(path, out var now), old, now))
            .Where(c => !(c.had && c.has && c.old == c.now))
            .Select(c => new FileChange(c.path, !c.had ? FileChangeKind.Add : !c.has ? FileChangeKind.Delete : FileChangeKind.Edit, c.old, c.now))
            .ToList();
    }
}

public sealed class RepositoryModel
{
    public RepositoryModel(RepositoryData data)
    {
        Data = data;
        BaseFiles = data.Files.ToDictionary(pair => pair.Key, pair => StubText.Join(pair.Value), StringComparer.Ordinal);
        BaseCommit = StubText.Sha1($"tree\n{data.Name}\n{StubText.TreeDigest(BaseFiles)}");
    }

    public RepositoryData Data { get; }
    public IReadOnlyDictionary<string, string> BaseFiles { get; }
    public string BaseCommit { get; }
    public List<PullRequestModel> PullRequests { get; } = [];

    /// <summary>Resolves a commit id (7+ characters) or a branch name to the files at that version.</summary>
    public (string CommitId, IReadOnlyDictionary<string, string> Files)? Resolve(string? version)
    {
        var value = string.IsNullOrWhiteSpace(version) ? Data.DefaultBranch : version.Trim();
        var branch = value.StartsWith("refs/heads/", StringComparison.OrdinalIgnoreCase) ? value[11..] : value;
        if (IsCommit(BaseCommit) || Same(Data.DefaultBranch) || PullRequests.Any(pr => Same(pr.Data.TargetBranch))) return (BaseCommit, BaseFiles);
        foreach (var pr in PullRequests)
        {
            if (Same(pr.Data.SourceBranch)) return (pr.HeadCommit, pr.Head);
            for (var i = 0; i < pr.CommitIds.Count; i++)
                if (IsCommit(pr.CommitIds[i])) return (pr.CommitIds[i], pr.StateAt(i + 1));
        }

        return null;

        bool Same(string name) => string.Equals(branch, name, StringComparison.OrdinalIgnoreCase);
        bool IsCommit(string id) => value.Length >= 7 && id.StartsWith(value, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One provider's data file, loaded and indexed.</summary>
public sealed class ProviderModel
{
    public ProviderModel(ProviderData data)
    {
        Data = data;
        Repositories = data.Repositories.Select(repo => new RepositoryModel(repo)).ToList();
        foreach (var pr in data.PullRequests)
        {
            var repository = FindRepository(pr.Repository) ?? throw new InvalidDataException($"PR {pr.Number} names unknown repository '{pr.Repository}'.");
            repository.PullRequests.Add(new PullRequestModel(pr, repository));
        }
    }

    public ProviderData Data { get; }
    public IReadOnlyList<RepositoryModel> Repositories { get; }
    public PersonData AuthenticatedUser => Person(Data.AuthenticatedUserId);

    public RepositoryModel? FindRepository(string idOrName) => Repositories.FirstOrDefault(repo =>
        string.Equals(repo.Data.Id, idOrName, StringComparison.OrdinalIgnoreCase) || string.Equals(repo.Data.Name, idOrName, StringComparison.OrdinalIgnoreCase));

    public PersonData Person(string id) => Data.People.FirstOrDefault(person => person.Id == id) ?? new PersonData(id, "Unknown user " + id);

    /// <summary>Only the tokens listed in the data are accepted; with no list, any non-blank token is.</summary>
    public bool AcceptsToken(string? token) =>
        !string.IsNullOrWhiteSpace(token) && (Data.Tokens is not { Count: > 0 } || Data.Tokens.Contains(token));
}

public sealed record StubDataSet(ProviderModel AzureDevOps, ProviderModel GitHub, GenAiData GenAi)
{
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

    public static StubDataSet Load(string directory) => new(
        new ProviderModel(Read<ProviderData>(directory, "azure-devops.json")),
        new ProviderModel(Read<ProviderData>(directory, "github.json")),
        Read<GenAiData>(directory, "genai.json"));

    private static T Read<T>(string directory, string fileName)
    {
        using var stream = File.OpenRead(Path.Combine(directory, fileName));
        return JsonSerializer.Deserialize<T>(stream, ReadOptions) ?? throw new InvalidDataException($"{fileName} is empty.");
    }
}

public static class StubText
{
    public static string Join(IEnumerable<string> lines) => string.Concat(lines.Select(line => line + "\n"));

    public static string Sha1(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The id git gives a blob: SHA-1 over "blob {length}\0{bytes}".</summary>
    public static string BlobId(string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        return Convert.ToHexStringLower(SHA1.HashData([.. Encoding.ASCII.GetBytes($"blob {bytes.Length}\0"), .. bytes]));
    }

    public static string TreeDigest(IReadOnlyDictionary<string, string> files) =>
        string.Concat(files.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"{pair.Key}\0{BlobId(pair.Value)}\n"));

    /// <summary>Rough token count (about four characters a token) for usage figures and output limits.</summary>
    public static int Tokens(string text) => (text.Length + 3) / 4;
}
