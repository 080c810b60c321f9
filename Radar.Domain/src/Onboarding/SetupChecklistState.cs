namespace Radar.Domain.Onboarding;

/// <summary>
/// Represents an individual setup requirement shown to a new install.
/// </summary>
/// <param name="Id">The stable checklist item identifier.</param>
/// <param name="Title">The checklist item title.</param>
/// <param name="Description">Guidance explaining what the item enables.</param>
/// <param name="IsComplete">Whether the item has been completed.</param>
/// <param name="LinkUrl">An optional documentation or deep link.</param>
/// <param name="LinkLabel">The display label for the optional link.</param>
public sealed record SetupChecklistItem(
    string Id,
    string Title,
    string Description,
    bool IsComplete,
    string? LinkUrl,
    string LinkLabel);

/// <summary>
/// Represents first-run readiness for the required and recommended configuration.
/// </summary>
/// <param name="IsComplete">Whether every onboarding item is complete.</param>
/// <param name="Items">The ordered checklist items.</param>
public sealed record SetupChecklistState(bool IsComplete, IReadOnlyList<SetupChecklistItem> Items)
{
    /// <summary>The checklist item identifier for the active source account.</summary>
    public const string SourceItemId = "source";

    /// <summary>The checklist item identifier for the default model.</summary>
    public const string ModelItemId = "model";

    /// <summary>The checklist item identifier for the first monitoring poll.</summary>
    public const string FirstReviewItemId = "first-review";
}
