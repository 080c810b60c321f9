/*
 * Turns a secret into a short display string that hides most of its characters.
 */
namespace Radar.Domain.Secrets;

public sealed class SecretRedactor : ISecretRedactor
{
    public string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "Not set";
        }

        // Eight-character values are the shortest partly shown.
        if (value.Length < 8)
        {
            return "********";
        }

        // Example: "abcdefghij" becomes "abc...ij".
        return $"{value[..3]}...{value[^2..]}";
    }
}
