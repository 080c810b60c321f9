/*
 * Classifies a changed file from its path, change type and the metadata the source reported
 * (binary first, then lock files, generated files, deletions and pure renames, then by folder,
 * file name and extension), and decides which files stay out of the review context: folders,
 * lock, generated and binary files, deletions without a diff, files matching a configured exclude
 * pattern, and files larger than the fetch limit.
 */
using System.Text.RegularExpressions;
using Radar.Domain.PullRequests;

namespace Radar.Application.PullRequests;

public sealed class FileChangeClassifier : IFileChangeClassifier
{
    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp", ".tif", ".tiff", ".pdf", ".zip", ".gz", ".tgz", ".tar", ".7z", ".rar",
        ".dll", ".exe", ".so", ".dylib", ".pdb", ".nupkg", ".snk", ".pfx", ".p12", ".jar", ".class", ".bin", ".obj",
        ".woff", ".woff2", ".ttf", ".otf", ".eot", ".mp3", ".mp4", ".mov", ".avi", ".wav", ".xlsx", ".docx", ".pptx"
    };

    private static readonly HashSet<string> LockFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package-lock.json", "npm-shrinkwrap.json", "yarn.lock", "pnpm-lock.yaml", "packages.lock.json", "go.sum"
    };

    private static readonly HashSet<string> DependencyManifestNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package.json", "packages.config", "Directory.Packages.props", "requirements.txt", "Pipfile", "pyproject.toml", "Gemfile", "go.mod", "Cargo.toml", "composer.json"
    };

    private static readonly HashSet<string> ProjectBuildExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csproj", ".fsproj", ".vbproj", ".sln", ".slnx", ".props", ".targets", ".gradle"
    };

    private static readonly HashSet<string> ProjectBuildNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Makefile", "CMakeLists.txt", "pom.xml", "global.json", "nuget.config"
    };

    private static readonly HashSet<string> InfrastructureExtensions = new(StringComparer.OrdinalIgnoreCase) { ".tf", ".tfvars", ".bicep" };

    private static readonly HashSet<string> DocumentationExtensions = new(StringComparer.OrdinalIgnoreCase) { ".md", ".markdown", ".rst", ".adoc", ".txt" };

    private static readonly HashSet<string> ConfigurationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".yml", ".yaml", ".xml", ".config", ".ini", ".toml", ".env", ".editorconfig", ".gitignore", ".gitattributes", ".runsettings", ".resx"
    };

    private static readonly HashSet<string> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase) { ".sh", ".bash", ".ps1", ".psm1", ".bat", ".cmd" };

    private static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase) { ".svg" };

    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".razor", ".cshtml", ".fs", ".vb", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".vue", ".py", ".go", ".java", ".kt", ".rb", ".php",
        ".c", ".h", ".cpp", ".hpp", ".cc", ".rs", ".swift", ".scala", ".sql", ".css", ".scss", ".less", ".html", ".htm"
    };

    public FileChangeClassification Classify(string path, string changeType, FileContentMetadata metadata)
    {
        var normalized = "/" + path.Replace('\\', '/').TrimStart('/');
        var fileName = Path.GetFileName(normalized);
        var extension = Path.GetExtension(fileName);
        var folder = normalized[..^fileName.Length].ToLowerInvariant();

        if (metadata.IsBinary == true || BinaryExtensions.Contains(extension) || IsBinaryContentType(metadata.ContentType))
        {
            return FileChangeClassification.Binary;
        }

        if (LockFileNames.Contains(fileName) || extension.Equals(".lock", StringComparison.OrdinalIgnoreCase))
        {
            return FileChangeClassification.LockFile;
        }

        if (IsGenerated(fileName, folder))
        {
            return FileChangeClassification.Generated;
        }

        if (changeType.Contains("delete", StringComparison.OrdinalIgnoreCase))
        {
            return FileChangeClassification.Deleted;
        }

        if (changeType.Trim().Equals("rename", StringComparison.OrdinalIgnoreCase))
        {
            return FileChangeClassification.Renamed;
        }

        if (IsTest(fileName, folder))
        {
            return FileChangeClassification.Test;
        }

        if (DependencyManifestNames.Contains(fileName))
        {
            return FileChangeClassification.DependencyManifest;
        }

        if (ProjectBuildExtensions.Contains(extension) || ProjectBuildNames.Contains(fileName))
        {
            return FileChangeClassification.ProjectBuild;
        }

        if (InfrastructureExtensions.Contains(extension)
            || fileName.StartsWith("Dockerfile", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("docker-compose", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("azure-pipelines", StringComparison.OrdinalIgnoreCase)
            || folder.Contains("/.github/workflows/"))
        {
            return FileChangeClassification.Infrastructure;
        }

        if (DocumentationExtensions.Contains(extension) || folder.Contains("/docs/") || fileName.StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase))
        {
            return FileChangeClassification.Documentation;
        }

        if (ConfigurationExtensions.Contains(extension) || (extension.Length == 0 && fileName.StartsWith('.')))
        {
            return FileChangeClassification.Configuration;
        }

        if (ScriptExtensions.Contains(extension))
        {
            return FileChangeClassification.Script;
        }

        if (AssetExtensions.Contains(extension))
        {
            return FileChangeClassification.Asset;
        }

        return CodeExtensions.Contains(extension) ? FileChangeClassification.Code : FileChangeClassification.Unknown;
    }

    public FileExclusionDecision ShouldExclude(FileChangeClassification classification, RawFileChange change, ReviewContextLimits limits)
    {
        if (change.IsFolder)
        {
            return new(true, FileExclusionReason.FolderChange, "Folder changes have no content.");
        }

        switch (classification)
        {
            case FileChangeClassification.LockFile:
                return new(true, FileExclusionReason.LockFile, "Lock files are generated by package managers and are not reviewed.");
            case FileChangeClassification.Generated:
                return new(true, FileExclusionReason.Generated, "Generated files are not reviewed.");
            case FileChangeClassification.Binary:
                return new(true, FileExclusionReason.Binary, "Binary files have no reviewable text.");
            case FileChangeClassification.Deleted when string.IsNullOrEmpty(change.InlineContentOrDiff):
                return new(true, FileExclusionReason.DeletedWithoutDiff, "The file was deleted and the source gave no diff.");
        }

        var pattern = limits.ExcludePatterns.FirstOrDefault(candidate => MatchesPattern(change.Path, candidate));
        if (pattern is not null)
        {
            return new(true, FileExclusionReason.UserConfiguredExcludePattern, $"Matches the exclude pattern '{pattern}'.");
        }

        if (limits.MaxFileContentFetchBytes > 0 && change.Metadata.Size > limits.MaxFileContentFetchBytes)
        {
            return new(true, FileExclusionReason.OversizedFile, $"The file is {change.Metadata.Size:n0} bytes, over the {limits.MaxFileContentFetchBytes:n0}-byte fetch limit.");
        }

        return new(false, null, null);
    }

    private static bool IsBinaryContentType(string? contentType) =>
        contentType is not null
        && (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            || contentType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase)
            || contentType.Equals("binary", StringComparison.OrdinalIgnoreCase));

    private static bool IsGenerated(string fileName, string folder) =>
        fileName.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".g.i.cs", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".designer.cs", StringComparison.OrdinalIgnoreCase)
        || fileName.Contains(".generated.", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".min.css", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
        || folder.Contains("/generated/")
        || folder.Contains("/obj/")
        || folder.Contains("/bin/");

    private static bool IsTest(string fileName, string folder)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return folder.Contains("/test/") || folder.Contains("/tests/") || folder.Contains(".tests/") || folder.Contains("/__tests__/")
               || stem.EndsWith("Tests", StringComparison.Ordinal) || stem.EndsWith("Test", StringComparison.Ordinal)
               || stem.EndsWith(".test", StringComparison.OrdinalIgnoreCase) || stem.EndsWith(".spec", StringComparison.OrdinalIgnoreCase)
               || stem.StartsWith("test_", StringComparison.OrdinalIgnoreCase) || stem.EndsWith("_test", StringComparison.OrdinalIgnoreCase);
    }

    // A pattern without '/' matches the file name at any depth; otherwise it matches the whole
    // path. '**' crosses folders, '*' and '?' stay within one.
    private static bool MatchesPattern(string path, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        var trimmed = pattern.Trim().Replace('\\', '/').TrimStart('/');
        var target = path.Replace('\\', '/').TrimStart('/');
        if (!trimmed.Contains('/'))
        {
            target = Path.GetFileName(target);
        }

        var regex = "^" + Regex.Escape(trimmed).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$";
        return Regex.IsMatch(target, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
