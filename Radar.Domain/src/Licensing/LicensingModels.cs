/*
 * Holds immutable results for license checks: a status record whose factory methods set only the
 * fields each outcome uses, a gate decision that pairs a status with whether generation may
 * proceed, and a lookup of public key bytes by key id. NoLicense and TrialExpired share one code,
 * so callers that need to tell them apart must check Kind.
 */
namespace Radar.Domain.Licensing;

public sealed record LicenseStatus(
    LicenseStatusKind Kind,
    LicensePayload? Payload = null,
    int? TrialDaysRemaining = null,
    DateOnly? LastEligibleDate = null,
    DateOnly? BuildReleaseDate = null,
    string? Code = null,
    string? Message = null)
{
    public static LicenseStatus LicensedForThisBuild(LicensePayload? payload, DateOnly? buildReleaseDate) => new(
        LicenseStatusKind.LicensedForThisBuild,
        payload,
        BuildReleaseDate: buildReleaseDate);

    /// <summary>
    /// LastEligibleDate is read from payload.UpdatesUntil, so this factory needs a non-null
    /// payload, unlike LicensedForThisBuild.
    /// </summary>
    public static LicenseStatus LicensedButBuildTooNew(LicensePayload payload, DateOnly? buildReleaseDate, string message) => new(
        LicenseStatusKind.LicensedButBuildTooNew,
        payload,
        LastEligibleDate: payload.UpdatesUntil,
        BuildReleaseDate: buildReleaseDate,
        Code: "LIC-1803",
        Message: message);

    public static LicenseStatus Trial(int daysRemaining) => new(
        LicenseStatusKind.Trial,
        TrialDaysRemaining: daysRemaining);

    /// <summary>
    /// An expired trial reports zero days remaining rather than leaving the count null.
    /// </summary>
    public static LicenseStatus TrialExpired(string message) => new(
        LicenseStatusKind.TrialExpired,
        TrialDaysRemaining: 0,
        Code: "LIC-1804",
        Message: message);

    public static LicenseStatus NoLicense(string message) => new(
        LicenseStatusKind.NoLicense,
        Code: "LIC-1804",
        Message: message);

    public static LicenseStatus InvalidKey(string code, string message) => new(
        LicenseStatusKind.InvalidKey,
        Code: code,
        Message: message);
}

public sealed record TrialState(
    DateOnly StartDate,
    DateOnly MaxObservedDate);

public sealed record FeatureGateDecision(
    bool CanGenerate,
    LicenseStatus Status,
    string? Code = null,
    string? Message = null)
{
    public static FeatureGateDecision Allowed(LicenseStatus status) => new(true, status);

    public static FeatureGateDecision Blocked(LicenseStatus status, string code, string message) => new(false, status, code, message);
}

public sealed class LicensePublicKeyRing(IReadOnlyDictionary<string, byte[]> publicKeysByKeyId)
{
    /// <summary>
    /// The entries are copied into a new ordinal dictionary, so key id lookups are case-sensitive
    /// and later changes to the caller's dictionary are not seen.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeysByKeyId = new Dictionary<string, byte[]>(
        publicKeysByKeyId,
        StringComparer.Ordinal);

    public bool TryGetPublicKey(string keyId, out byte[] publicKey)
    {
        if (_publicKeysByKeyId.TryGetValue(keyId, out var value))
        {
            publicKey = value;
            return true;
        }

        // A miss yields an empty array rather than null, so callers must test the return value,
        // not the output.
        publicKey = [];
        return false;
    }
}

public sealed record LicenseKeyParts(byte[] PayloadBytes, byte[] Signature);
