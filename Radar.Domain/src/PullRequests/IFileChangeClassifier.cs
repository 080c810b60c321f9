/*
 * Classifies a changed file from its path, change type and metadata, then decides exclusion;
 * ShouldExclude takes the classification, so Classify must run first.
 */
namespace Radar.Domain.PullRequests;

public interface IFileChangeClassifier
{
    FileChangeClassification Classify(string path, string changeType, FileContentMetadata metadata);
    FileExclusionDecision ShouldExclude(
        FileChangeClassification classification,
        RawFileChange change,
        ReviewContextLimits limits);
}
