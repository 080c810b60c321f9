/*
 * Builds the short status text shown under a comment draft, and the sentences behind it, from
 * whether the draft is ready to copy and from its validation messages.
 */
using Radar.Domain.Comments;

namespace Radar.Application.Comments;

/// <summary>
/// The one-line status under a comment draft, with the sentences behind its "Why?".
/// </summary>
public sealed record CommentDraftStatusLine(string Text, bool HasWarnings, IReadOnlyList<string> DetailSentences);

public static class CommentDraftStatusLineComposer
{
    /// <summary>
    /// A missing draft reads as not ready and has no messages. A speculative draft is never shown
    /// as ready, even when it is copy-ready.
    /// </summary>
    public static CommentDraftStatusLine Compose(CommentDraft? draft)
        => draft is null
            ? Compose(false, Array.Empty<CommentDraftValidationMessage>())
            : Compose(draft.IsCopyReady && !draft.IsSpeculative, draft.Messages);

    public static CommentDraftStatusLine Compose(bool isCopyReady, IReadOnlyList<CommentDraftValidationMessage> messages)
    {
        // Only Warning and Error messages count as things to check, but every message with text
        // becomes a detail sentence ending in a period. For example, a ready draft with two
        // warnings and one Info message gives "with 2 things to check" and three sentences.
        var warnings = messages.Count(message => message.Severity is "Warning" or "Error");
        var text = (isCopyReady, warnings) switch
        {
            (true, 0) => "Ready to copy.",
            (true, 1) => "Ready to copy, with 1 thing to check.",
            (true, _) => $"Ready to copy, with {warnings} things to check.",
            (false, _) => "Check this draft before copying."
        };
        var details = messages
            .Select(message => message.Message.Trim())
            .Where(sentence => sentence.Length > 0)
            .Select(sentence => sentence.EndsWith('.') ? sentence : sentence + ".")
            .ToArray();
        return new CommentDraftStatusLine(text, !isCopyReady || warnings > 0, details);
    }
}
