/*
 * Answers review-model calls with fixed JSON text chosen from request metadata, without any
 * network or model call, and reports connectivity and capabilities from the injected provider
 * settings. CompleteAsync reads two metadata keys, a workflow name and a pull request id, and
 * picks one of four raw-string payloads: two shaped as an author opinion (readiness and
 * recommendations) and two shaped as a reviewer pack (summary, risk level and findings). One pull
 * request id gets detailed payloads and every other id gets a short generic one. The settings
 * object is the only state shared by the three public methods, and the calls can be made in any
 * order.
 */
using System.Diagnostics;
using Radar.Domain.GenAI;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Implements the review-model client contract with canned answers, so nothing here depends on the
/// prompt text or messages in the request; only its metadata and model name are read.
/// </summary>
public sealed class MockReviewModelClient : IReviewModelClient
{
    /// <summary>
    /// Supplies the provider name, type, model and context window that are echoed into responses,
    /// connectivity results and capabilities; it is never modified after construction.
    /// </summary>
    private readonly GenAiProviderSettings _settings;

    /// <summary>
    /// Stores the settings without checking them, so a null argument is only noticed later, when a
    /// member such as Name is read.
    /// </summary>
    public MockReviewModelClient(GenAiProviderSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Finishes synchronously and wraps the result in a completed task, so cancellation is only
    /// observed at entry and never while the text is being chosen.
    /// </summary>
    public Task<ReviewModelResponse> CompleteAsync(ReviewModelRequest request, CancellationToken cancellationToken)
    {
        // Checking before any work means an already-cancelled token throws
        // OperationCanceledException instead of returning a result.
        cancellationToken.ThrowIfCancellationRequested();
        // The stopwatch spans only the payload selection and response construction, so the
        // reported elapsed time stays close to zero and does not reflect a real model round trip.
        var stopwatch = Stopwatch.StartNew();
        // A null metadata map becomes an empty one, so both lookups below miss and the request
        // falls through to GenericReview.
        var metadata = request.Metadata ?? new Dictionary<string, string>();
        // A missing id becomes string.Empty, which matches neither special case, so it behaves
        // like any unrecognised id.
        var pullRequestId = metadata.TryGetValue("pullRequestId", out var id) ? id : string.Empty;
        // The workflow check ignores case, so "AuthorOpinion" or "AUTHOROPINION" also pick the
        // opinion branch, but the id comparison is exact and ordinal, so "148217 " with a trailing
        // space gets the generic text. Trace: workflow "authorOpinion" with id "148217" gives
        // CatalogCacheAuthorOpinion; the same workflow with any other id gives
        // GenericAuthorOpinion; any other workflow, or none, with "148217" gives
        // CatalogCacheReview; everything else gives GenericReview.
        var text = metadata.TryGetValue("workflow", out var workflow) && string.Equals(workflow, "authorOpinion", StringComparison.OrdinalIgnoreCase)
            ? AuthorOpinion(pullRequestId)
            : pullRequestId == "148217" ? CatalogCacheReview() : GenericReview();
        // Every call builds the response with true as its first argument, no error value, and the
        // same usage counts, whose third figure is the sum of the first two (1420 + 3212 = 4632).
        // The model echoed back is request.Model rather than the configured one, the finish reason
        // is always "stop", and the extra map carries the provider type as its enum name text.
        return Task.FromResult(new ReviewModelResponse(
            true,
            text,
            new ReviewModelUsage(1420, 3212, 4632),
            null,
            _settings.Name,
            request.Model,
            "stop",
            stopwatch.Elapsed,
            new Dictionary<string, string> { ["providerType"] = _settings.Type.ToString() }));
    }

    /// <summary>
    /// Routes the opinion workflow by pull request id with the same exact match used in
    /// CompleteAsync, keeping the special id in two places that must stay equal for both workflows
    /// to agree.
    /// </summary>
    private static string AuthorOpinion(string pullRequestId)
    {
        // The discard arm catches every other id, including the empty string produced when
        // metadata has none.
        return pullRequestId switch
        {
            "148217" => CatalogCacheAuthorOpinion(),
            _ => GenericAuthorOpinion()
        };
    }

    /// <summary>
    /// Raw string literal: the indentation to the left of the closing quotes is stripped from each
    /// line, and braces and quotes need no escaping. Sequences such as \n inside the example
    /// content stay as a backslash and a letter here and become newlines only when the text is read
    /// as JSON. The text is returned as is, and nothing in this class checks that it parses.
    /// </summary>
    private static string CatalogCacheAuthorOpinion() =>
        """
        {
          "readiness": "NeedsAttentionBeforeReview",
          "summary": [
            "The cache direction is understandable, but stale catalog data and direct customer-email logging are worth fixing before asking for human review.",
            "The most useful next step is to add an invalidation path or a documented shorter-lived fallback for SKU cache entries.",
            "Tightening tests around concurrent cache misses and null-result caching would make the PR easier to review."
          ],
          "recommendations": [
            {
              "id": "R-1",
              "priority": "BlockingConcern",
              "kind": "Correctness",
              "title": "Add a cache invalidation story for SKU updates",
              "affectedFiles": ["src/Catalog/Services/CatalogLookupService.cs", "src/Catalog/Infrastructure/CatalogCacheOptions.cs"],
              "whyThisMatters": "A 24-hour cache can serve stale price or availability data after a catalog update. That affects customers and support teams because the failure mode is silent and user-visible.",
              "evidence": [
                {
                  "source": "Diff",
                  "filePath": "src/Catalog/Services/CatalogLookupService.cs",
                  "lineOrHunk": "cache write path",
                  "summary": "The diff shows cache reads and writes for catalog:{sku}, but no invalidation path."
                },
                {
                  "source": "Diff",
                  "filePath": "src/Catalog/Infrastructure/CatalogCacheOptions.cs",
                  "lineOrHunk": "AbsoluteExpiration default",
                  "summary": "The cache option defaults to a 24-hour absolute expiration."
                }
              ],
              "recommendedChange": "Add invalidation when catalog data changes, or document and test the intended stale-data window if invalidation is deliberately out of scope.",
              "example": {
                "type": "TestExample",
                "language": "csharp",
                "content": "[Fact]\npublic async Task GetAsync_RefreshesCachedSku_AfterCatalogUpdate()\n{\n    // Arrange an item in cache and a newer repository value.\n    // Act through the update or invalidation path.\n    // Assert the next lookup does not return the stale cached value.\n}",
                "isIllustrative": true
              },
              "suggestedValidation": ["Run the catalog lookup service tests.", "Manually verify a SKU update invalidates or bypasses the old cached value."],
              "confidence": "High",
              "warnings": []
            },
            {
              "id": "R-2",
              "priority": "StrongRecommendation",
              "kind": "Security",
              "title": "Remove or redact customer email from lookup logs",
              "affectedFiles": ["src/Catalog/Api/Controllers/CatalogController.cs"],
              "whyThisMatters": "Customer email is personal data. Logging it directly can widen access to PII and make retention policies harder to reason about.",
              "evidence": [
                {
                  "source": "Diff",
                  "filePath": "src/Catalog/Api/Controllers/CatalogController.cs",
                  "lineOrHunk": "new lookup log line",
                  "summary": "The diff logs CustomerEmail during catalog lookup."
                }
              ],
              "recommendedChange": "Use the approved redaction helper, log a stable non-PII identifier, or omit the email field.",
              "example": {
                "type": "LoggingExample",
                "language": "csharp",
                "content": "_logger.LogInformation(\"Catalog lookup for {Sku} by {CustomerId}\", sku, request.CustomerId);",
                "isIllustrative": true
              },
              "suggestedValidation": ["Run any logging or audit policy tests.", "Inspect one local log entry to confirm PII is not emitted."],
              "confidence": "High",
              "warnings": []
            },
            {
              "id": "R-3",
              "priority": "OptionalPolish",
              "kind": "Tests",
              "title": "Cover concurrent cache misses",
              "affectedFiles": ["tests/Catalog.Tests/CatalogLookupServiceTests.cs"],
              "whyThisMatters": "If concurrent cold-cache lookups all hit the repository, the cache may not reduce the load spike it is meant to prevent.",
              "evidence": [
                {
                  "source": "Diff",
                  "filePath": "tests/Catalog.Tests/CatalogLookupServiceTests.cs",
                  "lineOrHunk": "new cache tests",
                  "summary": "The supplied test context shows a cache hit test but no concurrent miss scenario."
                }
              ],
              "recommendedChange": "Add a test that issues multiple same-SKU lookups against an empty cache and asserts the repository behavior is intentional.",
              "example": {
                "type": "TestExample",
                "language": "csharp",
                "content": "[Fact]\npublic async Task GetAsync_DoesNotStampedeRepository_ForSameSkuMisses()\n{\n    // Start several GetAsync calls for the same SKU.\n    // Assert repository calls are coalesced, or document the chosen behavior.\n}",
                "isIllustrative": true
              },
              "suggestedValidation": ["Run the affected unit tests repeatedly to catch race conditions."],
              "confidence": "Medium",
              "warnings": []
            }
          ],
          "questionsToAnswer": [
            "What invalidates a cached SKU when catalog data is edited outside this API?",
            "Is caching null catalog results for the full expiration window intended?"
          ],
          "suggestedValidation": [
            "Run the catalog unit test suite.",
            "Exercise a catalog update followed by a lookup for the same SKU.",
            "Check local logs for customer email or other PII fields."
          ],
          "limitations": [
            "Generated client, binary diagram, and large migration files were listed but not reviewed in detail.",
            "The opinion is based on supplied diff snippets and metadata, not on executed tests."
          ]
        }
        """;

    /// <summary>
    /// Opinion for every id except the special one, with a single optional recommendation whose
    /// evidence uses null for the file path and hunk, and empty lists for questions and affected
    /// files.
    /// </summary>
    private static string GenericAuthorOpinion() =>
        """
        {
          "readiness": "LooksReadyForHumanReview",
          "summary": [
            "The mock provider generated a deterministic local author opinion for this PR.",
            "No blocking concerns were identified in the supplied sample context."
          ],
          "recommendations": [
            {
              "id": "R-1",
              "priority": "OptionalPolish",
              "kind": "Tests",
              "title": "Name the most important validation in the PR description",
              "affectedFiles": [],
              "whyThisMatters": "A short validation note helps the human reviewer understand what the author already checked.",
              "evidence": [
                {
                  "source": "PR metadata",
                  "filePath": null,
                  "lineOrHunk": null,
                  "summary": "The mock PR context does not include a detailed validation note."
                }
              ],
              "recommendedChange": "Add one sentence describing the most relevant test or manual check before requesting review.",
              "example": {
                "type": "DocumentationExample",
                "language": "markdown",
                "content": "Validation: ran the affected unit tests and manually checked the updated workflow with representative input.",
                "isIllustrative": true
              },
              "suggestedValidation": ["Run the affected test suite before review."],
              "confidence": "Medium",
              "warnings": []
            }
          ],
          "questionsToAnswer": [],
          "suggestedValidation": ["Run the tests that cover the changed service path."],
          "limitations": ["Mock provider output is deterministic and intended for local workflow testing."]
        }
        """;

    /// <summary>
    /// Review pack for the special id, built from five findings whose severities step down from
    /// Critical to Info, plus one question and three file notes. Only the last file note is marked
    /// as not included in the prompt, and only F-5 is flagged speculative. Line numbers in the
    /// findings are fixed values inside the text and do not come from any diff.
    /// </summary>
    private static string CatalogCacheReview() =>
        """
        {
          "summary": {
            "overview": "This PR introduces an IDistributedCache layer for catalog reads and tightens the lookup path. The shape is promising, but cache invalidation, PII logging, and a missing concurrency test should be resolved before merge.",
            "changeIntent": "Reduce repeated catalog repository lookups by caching SKU responses and wiring Redis-backed options into the Catalog API.",
            "reviewerRecommendation": "Request changes for the cache invalidation and logging risks, then re-run tests around concurrent lookup and cache miss paths."
          },
          "riskLevel": "High",
          "suggestedReviewFocus": [
            "CatalogLookupService.cs - verify cache invalidation and null-result caching.",
            "CatalogController.cs - confirm logging path and PII policy.",
            "CatalogLookupServiceTests.cs - check the new query plan and concurrent miss coverage."
          ],
          "findings": [
            {
              "id": "F-1",
              "severity": "Critical",
              "confidence": "High",
              "category": "Bug",
              "filePath": "src/Catalog/Services/CatalogLookupService.cs",
              "lineNumber": 18,
              "explanation": "Catalog entries are cached for 24 hours, but the PR does not show an invalidation path when catalog data changes. A price or availability update can remain stale until expiry.",
              "suggestedComment": "Can we add an invalidation path for catalog cache entries when SKU data changes? A 24-hour absolute expiry risks serving stale price or availability data after an update.",
              "isCopyReady": true,
              "isSpeculative": false
            },
            {
              "id": "F-2",
              "severity": "Major",
              "confidence": "High",
              "category": "Security",
              "filePath": "src/Catalog/Api/Controllers/CatalogController.cs",
              "lineNumber": 12,
              "explanation": "The new lookup log line records CustomerEmail directly. That can put PII into application logs and may also allow newline characters to shape log output.",
              "suggestedComment": "We're logging CustomerEmail directly in the catalog lookup path. Can this go through the redacted audit/logging helper or be removed from the structured log fields?",
              "isCopyReady": true,
              "isSpeculative": false
            },
            {
              "id": "F-3",
              "severity": "Major",
              "confidence": "Medium",
              "category": "Performance",
              "filePath": "src/Catalog/Services/CatalogLookupService.cs",
              "lineNumber": 20,
              "explanation": "Concurrent cache misses for the same SKU can all fall through to the repository before the first write completes. Under load this can recreate the hot lookup spike the cache is meant to prevent.",
              "suggestedComment": "Should we guard concurrent misses per SKU, or otherwise coalesce the repository call, so a cold cache does not stampede the Catalog repository?",
              "isCopyReady": true,
              "isSpeculative": false
            },
            {
              "id": "F-4",
              "severity": "Minor",
              "confidence": "High",
              "category": "Maintainability",
              "filePath": "src/Catalog/Infrastructure/CatalogCacheOptions.cs",
              "lineNumber": 4,
              "explanation": "The option name CacheNullResults is clear, but the behavior is not covered by tests and can hide newly-created catalog records until expiry.",
              "suggestedComment": "Can we add a test for CacheNullResults=false, or document why null catalog responses should be cached for the full absolute expiration?",
              "isCopyReady": true,
              "isSpeculative": false
            },
            {
              "id": "F-5",
              "severity": "Info",
              "confidence": "Medium",
              "category": "Architecture",
              "filePath": "src/Catalog/Infrastructure/ServiceCollectionExtensions.cs",
              "lineNumber": 3,
              "explanation": "The Redis registration is wired directly into the catalog project. If other services need the same cache policy, this might drift from the shared platform cache conventions.",
              "suggestedComment": "Question: should this Redis cache registration use the shared platform cache extension so expiration, metrics, and connection behavior stay consistent across services?",
              "isCopyReady": true,
              "isSpeculative": true
            }
          ],
          "questions": [
            {
              "id": "Q-1",
              "question": "What invalidates a cached SKU when catalog data is edited outside this API?",
              "filePath": "src/Catalog/Services/CatalogLookupService.cs",
              "lineNumber": 18,
              "reason": "The supplied diff only shows cache writes and expiry, not invalidation."
            }
          ],
          "fileNotes": [
            {
              "filePath": "src/Catalog/Services/CatalogLookupService.cs",
              "summary": "Core cache lookup path and the highest-risk behavior.",
              "notes": ["Check stale cache handling.", "Consider single-flight behavior for concurrent misses."],
              "wasIncludedInPrompt": true,
              "exclusionReason": null
            },
            {
              "filePath": "tests/Catalog.Tests/CatalogLookupServiceTests.cs",
              "summary": "Covers simple cache hit and miss paths.",
              "notes": ["Add cache invalidation and concurrent miss tests."],
              "wasIncludedInPrompt": true,
              "exclusionReason": null
            },
            {
              "filePath": "src/Catalog/Generated/CatalogClient.g.cs",
              "summary": "Generated client was excluded from detailed review.",
              "notes": [],
              "wasIncludedInPrompt": false,
              "exclusionReason": "Generated"
            }
          ],
          "modelLimitations": [
            "Generated client and large migration files were listed but not reviewed in detail."
          ]
        }
        """;

    /// <summary>
    /// Smallest reviewer payload, with a Low risk level and empty findings, questions and file
    /// notes. Consumers of CompleteAsync can use it to exercise the empty-collection path.
    /// </summary>
    private static string GenericReview() =>
        """
        {
          "summary": {
            "overview": "The mock provider generated a deterministic structured review for this PR. No blocking issues were identified in the supplied sample context.",
            "changeIntent": "Exercise the Diffsift review pack workflow with local-only data.",
            "reviewerRecommendation": "Review the changed files manually before using any suggested comments."
          },
          "riskLevel": "Low",
          "suggestedReviewFocus": ["Validate the changed service path.", "Confirm tests cover the main branch of behavior."],
          "findings": [],
          "questions": [],
          "fileNotes": [],
          "modelLimitations": ["Mock provider output is deterministic and intended for local workflow testing."]
        }
        """;

    /// <summary>
    /// Reports success without any I/O, so it succeeds whatever the settings hold, except when the
    /// token is already cancelled.
    /// </summary>
    public Task<ProviderConnectivityTestResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // As in CompleteAsync, cancellation is only checked before the result is built.
        cancellationToken.ThrowIfCancellationRequested();
        // A null configured model is reported as string.Empty, and duration and usage are zero.
        // Capabilities come from GetCapabilities, so both paths report the same values, and the
        // timestamp is taken in UTC when the call runs.
        return Task.FromResult(new ProviderConnectivityTestResult(true, _settings.Name, _settings.Type, _settings.Model ?? string.Empty, TimeSpan.Zero, "Mock provider is available.", new ReviewModelUsage(0, 0, 0), GetCapabilities(), null, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Builds a new instance on each call, with six fixed flags (only the second is false), the
    /// context window taken from settings, and a single descriptive note.
    /// </summary>
    public ReviewModelCapabilities GetCapabilities() => new(true, false, true, true, true, true, _settings.ContextWindow, ["Deterministic offline provider."]);
}
