/*
 * Immutable record of one provider connectivity test, holding the success flag, provider and model
 * identity, duration, message, and optional usage, capabilities and error details.
 */
using Radar.Domain.Settings;
using System;

namespace Radar.Domain.GenAI;

public sealed record ProviderConnectivityTestResult(
    bool IsSuccess,
    string ProviderName,
    GenAiProviderType ProviderType,
    string ModelOrDeployment,
    TimeSpan Duration,
    string Message,
    ReviewModelUsage? Usage,
    ReviewModelCapabilities? Capabilities,
    ReviewModelError? Error,
    DateTimeOffset TestedAt);
