using System;
using System.Text.Json.Serialization;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// One file Author Opinion wrote to disk.
/// </summary>
public sealed record AuthorOpinionOutputFile(
    string FilePath,
    string FileName,
    long SizeBytes,
    DateTimeOffset WrittenAt);

public sealed record AuthorOpinionRecommendationCounts(
    int BlockingConcern,
    int StrongRecommendation,
    int OptionalPolish);
