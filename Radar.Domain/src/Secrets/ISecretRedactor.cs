/*
 * Returns the given string with secrets redacted.
 */
namespace Radar.Domain.Secrets;

public interface ISecretRedactor
{
    string Redact(string value);
}
