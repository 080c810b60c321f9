using Radar.Domain.Validation;

namespace Radar.Application.Configuration;

/// <summary>
/// Splits validation messages into the ones a settings section shows as its own (fields under
/// its prefixes) and the errors from other sections, which still block saving.
/// </summary>
public static class ValidationSummaryScope
{
    public static IReadOnlyList<ValidationMessage> SectionMessages(IReadOnlyList<ValidationMessage> messages, IReadOnlyList<string> prefixes)
        => messages.Where(message => InSection(message.Field, prefixes)).ToArray();

    public static IReadOnlyList<ValidationMessage> OtherSectionErrors(IReadOnlyList<ValidationMessage> messages, IReadOnlyList<string> prefixes)
        => messages
            .Where(message => message.Severity == ValidationSeverity.Error && !InSection(message.Field, prefixes))
            .ToArray();

    /// <summary>The section a field path belongs to, e.g. "Output.Folder" → "output".</summary>
    public static string SectionLabel(string field)
    {
        var section = field.Split('.', '[')[0];
        return section switch
        {
            "GenAi" => "GenAI providers",
            "AzureDevOps" => "Azure DevOps",
            "SourceControl" => "source connections",
            "Output" => "output",
            "ReviewLimits" => "review limits",
            "ReviewPackContext" => "review pack context",
            "Monitoring" => "auto-review rules",
            "CommentPosting" => "comment posting",
            _ => section
        };
    }

    private static bool InSection(string field, IReadOnlyList<string> prefixes)
        => prefixes.Count == 0 || prefixes.Any(prefix => field.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
}
