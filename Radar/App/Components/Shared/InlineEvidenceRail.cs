namespace Radar.App.Components.Shared;

/// <summary>
/// Decides which evidence rails under a finding or question carry real code and start expanded.
/// </summary>
public static class InlineEvidenceRail
{
    public static bool HasEvidence(EvidenceDisplayModel? evidence)
        => evidence is not null && evidence.Snippets.Any(snippet => !string.IsNullOrWhiteSpace(snippet.Content));
}
