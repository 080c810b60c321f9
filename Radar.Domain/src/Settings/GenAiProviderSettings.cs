/*
 * Immutable record holding one generative AI provider's configuration, with value equality from
 * the record type.
 */
using System.Collections.Generic;

namespace Radar.Domain.Settings;

/// <summary>
/// PreferJsonOutput is last and optional, defaulting to null, so positional construction may omit
/// it.
/// </summary>
public sealed record GenAiProviderSettings(
    string Name,
    GenAiProviderType Type,
    string? BaseUrl,
    string? Model,
    string? DeploymentName,
    string? ApiVersion,
    int? ContextWindow,
    int? MaxOutputTokens,
    decimal Temperature,
    int TimeoutSeconds,
    bool CodeMayLeaveMachine,
    bool IsEnabled,
    bool UseStreaming,
    IReadOnlyDictionary<string, string> ExtraParameters,
    bool? PreferJsonOutput = null);
