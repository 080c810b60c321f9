namespace Radar.App.Components.History;

/// <summary>One summary figure above a history table.</summary>
public sealed record HistoryCard(string Label, string Value, string? Detail = null);
