using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Radar.Domain.Licensing;

namespace Radar.Application.Licensing;

/// <summary>
/// Key format: <c>RADAR-{base64url(payload JSON)}.{base64url(signature)}</c>. Whitespace and line breaks
/// (email wrapping) anywhere in a pasted key are ignored.
/// </summary>
public sealed class LicenseKeyCodec : ILicenseKeyCodec
{
    private const string Prefix = "RADAR-";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public string EncodeKey(byte[] payloadBytes, byte[] signature) =>
        Prefix + Base64Url.EncodeToString(payloadBytes) + "." + Base64Url.EncodeToString(signature);

    public LicenseKeyParts? TryDecodeKey(string licenseKey)
    {
        var compact = string.Concat(licenseKey.Where(character => !char.IsWhiteSpace(character)));
        if (!compact.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var parts = compact[Prefix.Length..].Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return null;
        }

        try
        {
            return new LicenseKeyParts(Base64Url.DecodeFromChars(parts[0]), Base64Url.DecodeFromChars(parts[1]));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public byte[]? SerializePayload(LicensePayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

    public LicensePayload? TryParsePayload(byte[] payloadBytes)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
            return payload is { KeyId.Length: > 0 } ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
