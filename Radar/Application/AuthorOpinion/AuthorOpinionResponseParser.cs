/*
 * Converts the model's text answer into an AuthorOpinionPack. ReviewJson.TryReadObject must find a
 * JSON object with a readiness or recommendations property, or the parse fails with a fixed
 * reason. Every field is then optional. Missing strings become empty or a default, missing lists
 * become empty, and unparsable enum values fall back while adding a warning to the returned
 * messages. Pull request and model details come from the context and the metadata, not from the
 * answer. The opinion id and the external-provider flag are left empty and false for the workflow
 * to set.
 */
using System.Text.Json;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using static Radar.Application.Reviews.ReviewJson;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Reads the opinion JSON the prompt asks for (a code fence or text around the object is tolerated).
/// An answer that is not that JSON fails the parse with its reason; unknown enum values fall back to
/// InsufficientContext, OptionalPolish and Other with a warning. The workflow fills in the opinion id.
/// </summary>
public sealed class AuthorOpinionResponseParser : IAuthorOpinionResponseParser
{
    public AuthorOpinionParseResult Parse(
        ReviewModelResponse response,
        PullRequestReviewContext context,
        AuthorOpinionGenerationOptions options,
        ReviewModelMetadata modelMetadata,
        AuthorOpinionPromptMetadata promptMetadata)
    {
        // The predicate requires at least one of the two top-level opinion properties, so an
        // unrelated JSON object is not taken as the opinion; the document is disposed when Parse
        // returns, after every value has been read out.
        using var document = TryReadObject(response.Content ?? string.Empty,
            element => Property(element, "readiness") is not null || Property(element, "recommendations") is not null);
        if (document is null)
        {
            return new AuthorOpinionParseResult(false, null, [],
                "The model did not answer with the author-opinion JSON the prompt asked for.");
        }

        var root = document.RootElement;
        var messages = new List<AuthorOpinionGenerationMessage>();
        var details = context.Details;
        // Recommendation ids default to their position, so the third item without an id becomes
        // R-3. An example whose isIllustrative is anything but JSON false counts as illustrative.
        // A missing or non-object example becomes an empty illustrative Other example, which the
        // renderer skips.
        var opinion = new AuthorOpinionPack(
            OpinionId: string.Empty,
            ReviewRunId: options.RelatedReviewRunId ?? string.Empty,
            PullRequestRef: details.Ref,
            PullRequestTitle: details.Title,
            RepositoryName: details.Ref.RepositoryName,
            PullRequestId: details.Ref.PullRequestId,
            PullRequestAuthor: details.AuthorDisplayName ?? string.Empty,
            GeneratedAtUtc: DateTimeOffset.UtcNow,
            ProviderId: modelMetadata.ProviderName,
            ProviderType: modelMetadata.ProviderType,
            ModelName: modelMetadata.Model,
            CodeMayHaveLeftMachine: false,
            Focus: options.Focus,
            Depth: options.Depth,
            Readiness: EnumValue<AuthorOpinionReadiness>(root, "readiness", AuthorOpinionReadiness.InsufficientContext, messages),
            Summary: Strings(root, "summary"),
            Recommendations: Items(root, "recommendations").Select((item, index) => new AuthorOpinionRecommendation(
                RecommendationId: String(item, "id") ?? $"R-{index + 1}",
                Priority: EnumValue<AuthorOpinionRecommendationPriority>(item, "priority", AuthorOpinionRecommendationPriority.OptionalPolish, messages),
                Kind: EnumValue<AuthorOpinionRecommendationKind>(item, "kind", AuthorOpinionRecommendationKind.Other, messages),
                Title: String(item, "title") ?? "Untitled recommendation",
                AffectedFiles: Strings(item, "affectedFiles"),
                WhyThisMatters: String(item, "whyThisMatters") ?? string.Empty,
                EvidenceRefs: Items(item, "evidence").Select(evidence => new AuthorOpinionEvidenceRef(
                    String(evidence, "source") ?? "Diff",
                    String(evidence, "filePath") ?? string.Empty,
                    String(evidence, "lineOrHunk") ?? string.Empty,
                    String(evidence, "summary") ?? string.Empty)).ToArray(),
                RecommendedChange: String(item, "recommendedChange") ?? string.Empty,
                Example: Property(item, "example") is { ValueKind: JsonValueKind.Object } example
                    ? new AuthorOpinionExample(
                        EnumValue<AuthorOpinionExampleType>(example, "type", AuthorOpinionExampleType.Other, messages),
                        String(example, "language") ?? string.Empty,
                        String(example, "content") ?? string.Empty,
                        Property(example, "isIllustrative") is not { ValueKind: JsonValueKind.False })
                    : new AuthorOpinionExample(AuthorOpinionExampleType.Other, string.Empty, string.Empty, true),
                SuggestedValidation: Strings(item, "suggestedValidation"),
                Confidence: String(item, "confidence") ?? "Medium",
                Warnings: Strings(item, "warnings"))).ToArray(),
            QuestionsToAnswer: Strings(root, "questionsToAnswer"),
            SuggestedValidation: Strings(root, "suggestedValidation"),
            Limitations: Strings(root, "limitations"),
            ModelMetadata: modelMetadata,
            PromptMetadata: promptMetadata);
        // Success still carries any fallback warnings collected while reading the enums; the error
        // message is set only on the failure path.
        return new AuthorOpinionParseResult(true, opinion, messages, null);
    }

    /// <summary>
    /// Parses ignoring case and then checks Enum.IsDefined, because TryParse also accepts numeric
    /// strings: "2" is kept only if 2 is a defined member, and otherwise the fallback is used.
    /// </summary>
    private static TEnum EnumValue<TEnum>(JsonElement element, string name, TEnum fallback, List<AuthorOpinionGenerationMessage> messages)
        where TEnum : struct, Enum
    {
        // A missing or non-string property gives null here, and TryParse of null fails, so an
        // absent value is reported the same way as an unknown one, with empty quotes in the
        // warning.
        var value = String(element, name);
        if (Enum.TryParse<TEnum>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
        {
            return parsed;
        }

        // Each fallback adds one warning to the shared list, and the workflow appends that list to
        // the run's messages even when parsing succeeds.
        messages.Add(new AuthorOpinionGenerationMessage("unknown_value", "Warning",
            $"The model's {name} '{value}' is not known; {fallback} was used.", null));
        return fallback;
    }

    /// <summary>An array of strings, or one string as a one-item list.</summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name)
        => Property(element, name) switch
        {
            { ValueKind: JsonValueKind.Array } array => array.EnumerateArray().Select(AsString).OfType<string>().Where(value => value.Length > 0).ToArray(),
            { } single when AsString(single) is { Length: > 0 } text => [text],
            _ => []
        };
}
