/*
 * Picks the placeholder for a secret input: a redacted preview with a keep hint when a secret
 * exists, otherwise the given action hint.
 */
using Radar.Domain.Secrets;

namespace Radar.App.Components.Shared;

public static class SecretInputDisplay
{
    public static string Placeholder(string? secret, string actionHint, ISecretRedactor redactor)
    {
        if (!string.IsNullOrEmpty(secret))
        {
            return $"Saved ({redactor.Redact(secret)}) — leave blank to keep";
        }

        return actionHint;
    }
}
