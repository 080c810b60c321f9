/*
 * Builds the string keys under which secrets are stored: fixed keys are constants, and
 * per-provider keys embed the provider name.
 */
namespace Radar.Domain.Secrets;

public static class SecretKeys
{
    public const string AzureDevOpsPersonalAccessToken = "AzureDevOps:PersonalAccessToken";
    public const string LicenseKey = "License:Key";
    public const string LicenseTrialStart = "License:TrialStart";
    public const string LicenseTrialMaxObservedDate = "License:TrialMaxObservedDate";

    /// <summary>
    /// Example: provider name X yields "GenAI:X:ApiKey".
    /// </summary>
    public static string GenAiApiKey(string providerName) => $"GenAI:{providerName}:ApiKey";
    public static string SourceControlToken(string providerName) => $"SourceControl:{providerName}:Token";
}
