/*
 * Licensing contracts: a repository keeps the license key and trial state, a codec turns payload
 * bytes plus a signature into a key string and back, a verifier yields a validation result, and a
 * state service and feature gate report status and whether generation may run.
 */
using Radar.Domain.GenAI;
using Radar.Domain.Reviews;

namespace Radar.Domain.Licensing;

public interface IFeatureGate
{
    /// <summary>
    /// Returns a decision object, not a bare bool, for whether generation may proceed.
    /// </summary>
    Task<FeatureGateDecision> CanGenerateAsync(CancellationToken cancellationToken);
}

public interface ILicenseRepository
{
    /// <summary>
    /// Nullable, so callers must handle the case of no stored key.
    /// </summary>
    Task<string?> GetLicenseKeyAsync(CancellationToken cancellationToken);
    Task SetLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken);
    Task RemoveLicenseKeyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Nullable as well; a missing trial state is a valid answer.
    /// </summary>
    Task<TrialState?> GetTrialStateAsync(CancellationToken cancellationToken);
    Task SetTrialStateAsync(TrialState state, CancellationToken cancellationToken);
}

public interface ILicenseStateService
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports the outcome as a validation result rather than a bool.
    /// </summary>
    Task<LicenseValidationResult> ApplyLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task RemoveLicenseAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Listeners subscribe here to react when status changes after applying or removing a key.
    /// </summary>
    event Action StatusChanged;
}

public interface ILicenseVerifier
{
    /// <summary>
    /// Synchronous, unlike the repository and state service methods.
    /// </summary>
    LicenseValidationResult Verify(string licenseKey);
}

public interface ILicenseKeyCodec
{
    /// <summary>
    /// Takes the payload and signature as separate byte arrays and joins them into one string.
    /// </summary>
    string EncodeKey(byte[] payloadBytes, byte[] signature);
    /// <summary>
    /// The Try methods and SerializePayload return nullable values, so each step of decoding or
    /// encoding must be checked for null before the next.
    /// </summary>
    LicenseKeyParts? TryDecodeKey(string licenseKey);
    byte[]? SerializePayload(LicensePayload payload);
    LicensePayload? TryParsePayload(byte[] payloadBytes);
}

public interface ILicenseClock
{
    /// <summary>
    /// A date with no time of day, so licensing dates compare by calendar day only.
    /// </summary>
    DateOnly Today { get; }
}

/// <summary>
/// Licensing error codes as string constants, one code per constant.
/// </summary>
public static class LicenseErrorCodes
{
    public const string Unparseable = "LIC-1801";
    public const string InvalidSignature = "LIC-1802";
    public const string BuildTooNew = "LIC-1803";
    public const string TrialExpired = "LIC-1804";
    public const string UnknownKeyId = "LIC-1805";
}

public interface IBuildInfoProvider
{
    /// <summary>
    /// Nullable, so a build may carry no release date.
    /// </summary>
    DateOnly? ReleaseDate { get; }
    string InformationalVersion { get; }
}

public interface IRadarEnvironment
{
    bool IsDevelopment { get; }
}
