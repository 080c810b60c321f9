using System.Text.Json;

namespace Radar.Application.Reviews;

/// <summary>
/// Reads the JSON object a model answer holds (a code fence or text around it is tolerated) and its
/// properties by case-insensitive name, as the review and author-opinion parsers do.
/// </summary>
internal static class ReviewJson
{
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>The object from the first "{" to the last "}" when <paramref name="accepts"/> takes it; otherwise null.</summary>
    public static JsonDocument? TryReadObject(string text, Func<JsonElement, bool> accepts)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            var document = JsonDocument.Parse(text[start..(end + 1)], DocumentOptions);
            if (document.RootElement.ValueKind == JsonValueKind.Object && accepts(document.RootElement))
            {
                return document;
            }

            document.Dispose();
        }
        catch (JsonException)
        {
        }

        return null;
    }

    public static JsonElement? Property(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null)
            {
                return property.Value;
            }
        }

        return null;
    }

    public static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => Property(element, name) is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToArray()
            : [];

    public static string? String(JsonElement element, string name)
        => Property(element, name) is { } value ? AsString(value) : null;

    public static string? AsString(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };
}
