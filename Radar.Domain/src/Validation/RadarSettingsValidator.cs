/*
 * Validate runs every check on every settings section in a fixed order and adds coded Error or
 * Warning messages to one list. It never returns early, so one call reports all problems found.
 * The source-control section is checked only when it is present, and ValidateSourceProvider adds
 * its messages to the same list. A missing evidence-context or monitoring section is replaced by
 * its defaults before checking. Three small type predicates decide which GenAI provider types need
 * a base URL, a model, or explicit consent for code to leave the machine. The result is valid only
 * when no message has Error severity, so warnings alone still pass.
 */
using Radar.Domain.Settings;

namespace Radar.Domain.Validation;

/// <summary>
/// Holds no state: the message list is local to Validate and all helpers are static, so one
/// instance can serve any number of calls.
/// </summary>
public sealed class RadarSettingsValidator : IRadarSettingsValidator
{
    public ValidationResult Validate(RadarSettings settings)
    {
        var messages = new List<ValidationMessage>();

        // A blank organization URL is allowed and skipped. A supplied one must parse as absolute
        // and use the https scheme, so a relative path or an http URL both give ADO-VAL-002.
        if (!string.IsNullOrWhiteSpace(settings.AzureDevOps.OrganizationUrl)
            && (!Uri.TryCreate(settings.AzureDevOps.OrganizationUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
        {
            messages.Add(Error("ADO-VAL-002", "AzureDevOps.OrganizationUrl", "Organization URL must be an absolute HTTPS URL."));
        }

        // A missing project gives only a warning, so on its own it does not make the result
        // invalid.
        if (string.IsNullOrWhiteSpace(settings.AzureDevOps.Project))
        {
            messages.Add(Warning("ADO-VAL-003", "AzureDevOps.Project", "Project is required for a complete Azure DevOps configuration."));
        }

        // Each reviewer mode requires only its own field. In any other mode, a blank reviewer name
        // or team name is not reported.
        if (settings.AzureDevOps.ReviewerMode == ReviewerMode.AssignedToMe
            && string.IsNullOrWhiteSpace(settings.AzureDevOps.ReviewerDisplayNameOrEmail))
        {
            messages.Add(Error("ADO-VAL-005", "AzureDevOps.ReviewerDisplayNameOrEmail", "Reviewer display name or email is required when reviewer mode is assigned to me."));
        }

        if (settings.AzureDevOps.ReviewerMode == ReviewerMode.AssignedToTeam
            && string.IsNullOrWhiteSpace(settings.AzureDevOps.TeamName))
        {
            messages.Add(Error("ADO-VAL-006", "AzureDevOps.TeamName", "Team name is required when reviewer mode is assigned to team."));
        }

        // The bounds are inclusive: 1 and 250 pass, while 0 and 251 fail.
        if (settings.AzureDevOps.PageSize is < 1 or > 250)
        {
            messages.Add(Error("ADO-VAL-007", "AzureDevOps.PageSize", "Page size must be between 1 and 250."));
        }

        if (settings.AzureDevOps.RequestTimeoutSeconds is < 5 or > 300)
        {
            messages.Add(Error("ADO-VAL-008", "AzureDevOps.RequestTimeoutSeconds", "Request timeout seconds must be between 5 and 300."));
        }

        // A null source-control section is not an error; every source-control check is skipped.
        var sourceControl = settings.SourceControl;
        if (sourceControl is not null)
        {
            // Names are grouped case-insensitively, so "Main" and "main" count as duplicates. Only
            // one VAL-1002 is added however many duplicate groups exist.
            if (sourceControl.Providers.GroupBy(provider => provider.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1) is not null)
            {
                messages.Add(Error("VAL-1002", "SourceControl.Providers.Name", "Source provider names must be unique."));
            }

            // The default provider name is optional. When set, it must match an enabled provider
            // ignoring case, so a name that matches only a disabled provider still fails.
            if (!string.IsNullOrWhiteSpace(sourceControl.DefaultProviderName)
                && !sourceControl.Providers.Any(provider => provider.IsEnabled && string.Equals(provider.Name, sourceControl.DefaultProviderName, StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add(Error("VAL-1005", "SourceControl.DefaultProviderName", "Default source provider must match an enabled source provider."));
            }

            // Disabled providers are validated too.
            foreach (var provider in sourceControl.Providers)
            {
                ValidateSourceProvider(provider, messages);
            }
        }

        // An empty list also fails the default-provider lookup below, so it yields both VAL-004
        // and VAL-005.
        if (settings.GenAi.Providers.Count == 0)
        {
            messages.Add(Error("VAL-004", "GenAi.Providers", "At least one GenAI provider must exist."));
        }

        if (settings.GenAi.Providers.GroupBy(provider => provider.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1) is not null)
        {
            messages.Add(Error("VAL-402", "GenAi.Providers.Name", "Provider names must be unique."));
        }

        // Only enabled providers count. If several enabled providers share the name, the first one
        // found is enough.
        var defaultProvider = settings.GenAi.Providers.FirstOrDefault(provider =>
            provider.IsEnabled
            && string.Equals(provider.Name, settings.GenAi.DefaultProviderName, StringComparison.OrdinalIgnoreCase));
        // A blank default name fails even when enabled providers exist.
        if (string.IsNullOrWhiteSpace(settings.GenAi.DefaultProviderName) || defaultProvider is null)
        {
            messages.Add(Error("VAL-005", "GenAi.DefaultProviderName", "Default provider must match an enabled provider."));
        }

        // Disabled providers are checked as well. The field paths interpolate provider.Name, so a
        // provider with a null name produces paths such as "GenAi.Providers[].Temperature".
        foreach (var provider in settings.GenAi.Providers)
        {
            // This shares code VAL-004 with the empty-list check; only the field tells the two
            // apart.
            if (string.IsNullOrWhiteSpace(provider.Name))
            {
                messages.Add(Error("VAL-004", "GenAi.Providers.Name", "Provider name is required."));
            }

            // Decimal bounds are inclusive: 2.0 passes and 2.1 fails.
            if (provider.Temperature is < 0m or > 2m)
            {
                messages.Add(Error("VAL-007", $"GenAi.Providers[{provider.Name}].Temperature", "Temperature must be between 0 and 2."));
            }

            // The GenAI timeout range is 5 to 600 seconds, wider than the 5 to 300 used for Azure
            // DevOps and source providers.
            if (provider.TimeoutSeconds is < 5 or > 600)
            {
                messages.Add(Error("VAL-008", $"GenAi.Providers[{provider.Name}].TimeoutSeconds", "Timeout seconds must be between 5 and 600."));
            }

            // A relational pattern does not match null, so only a supplied value of zero or below
            // is reported.
            if (provider.ContextWindow is <= 0)
            {
                messages.Add(Error("VAL-009", $"GenAi.Providers[{provider.Name}].ContextWindow", "Context window must be positive when supplied."));
            }

            if (provider.MaxOutputTokens is <= 0)
            {
                messages.Add(Error("VAL-010", $"GenAi.Providers[{provider.Name}].MaxOutputTokens", "Max output tokens must be positive when supplied."));
            }

            // Mock with the consent flag set is only a warning and does not affect validity.
            if (provider.Type == GenAiProviderType.Mock && provider.CodeMayLeaveMachine)
            {
                messages.Add(Warning("VAL-006", $"GenAi.Providers[{provider.Name}].CodeMayLeaveMachine", "Mock provider is local and does not require external code sharing."));
            }

            // Here the URL only has to be absolute; any scheme passes, unlike the https rule
            // applied to source-control URLs.
            if (RequiresBaseUrl(provider.Type))
            {
                if (string.IsNullOrWhiteSpace(provider.BaseUrl) || !Uri.TryCreate(provider.BaseUrl, UriKind.Absolute, out _))
                {
                    messages.Add(Error("VAL-406", $"GenAi.Providers[{provider.Name}].BaseUrl", "Base URL must be a valid absolute URL."));
                }
            }

            // AzureOpenAi is not in RequiresModel and needs a deployment name instead. LmStudio,
            // Custom and Mock need neither a model nor a deployment name.
            if (RequiresModel(provider.Type) && string.IsNullOrWhiteSpace(provider.Model))
            {
                messages.Add(Error("VAL-408", $"GenAi.Providers[{provider.Name}].Model", $"{provider.Type} requires a model."));
            }

            if (provider.Type == GenAiProviderType.AzureOpenAi && string.IsNullOrWhiteSpace(provider.DeploymentName))
            {
                messages.Add(Error("VAL-410", $"GenAi.Providers[{provider.Name}].DeploymentName", "Azure OpenAI requires a deployment name."));
            }

            // For external types, the flag must be true or the configuration is invalid. Ollama,
            // LmStudio and Mock are not external, so they are not checked here.
            if (IsExternal(provider.Type) && !provider.CodeMayLeaveMachine)
            {
                messages.Add(Error("VAL-417", $"GenAi.Providers[{provider.Name}].CodeMayLeaveMachine", "External providers must explicitly allow code to leave this machine."));
            }
        }

        // Both output checks share code VAL-011 and differ only by field.
        if (string.IsNullOrWhiteSpace(settings.Output.Folder))
        {
            messages.Add(Error("VAL-011", "Output.Folder", "Output folder is required."));
        }

        if (string.IsNullOrWhiteSpace(settings.Output.FileNamePattern))
        {
            messages.Add(Error("VAL-011", "Output.FileNamePattern", "File name pattern is required."));
        }

        // The limits have a lower bound only; any positive value passes, with no upper cap.
        if (settings.ReviewLimits.MaxFiles <= 0)
        {
            messages.Add(Error("VAL-012", "ReviewLimits.MaxFiles", "Max files must be positive."));
        }

        if (settings.ReviewLimits.MaxCharactersPerFileDiff <= 0)
        {
            messages.Add(Error("VAL-012", "ReviewLimits.MaxCharactersPerFileDiff", "Max characters per file diff must be positive."));
        }

        if (settings.ReviewLimits.MaxTotalPromptCharacters <= 0)
        {
            messages.Add(Error("VAL-012", "ReviewLimits.MaxTotalPromptCharacters", "Max total prompt characters must be positive."));
        }

        // When the section is null, its defaults are checked instead, so the checks below always
        // run.
        var evidenceContext = settings.ReviewPackContext ?? ReviewPackContextSettings.Default;
        if (evidenceContext.MaxEvidenceSnippetLines <= 0)
        {
            messages.Add(Error("VAL-913", "ReviewPackContext.MaxEvidenceSnippetLines", "Max evidence snippet lines must be positive."));
        }

        if (evidenceContext.MaxEvidenceSnippetCharacters <= 0)
        {
            messages.Add(Error("VAL-913", "ReviewPackContext.MaxEvidenceSnippetCharacters", "Max evidence snippet characters must be positive."));
        }

        if (evidenceContext.MaxFindingVerificationRequests <= 0)
        {
            messages.Add(Error("VAL-914", "ReviewPackContext.MaxFindingVerificationRequests", "Max finding cross-check calls must be positive."));
        }

        var monitoring = settings.Monitoring ?? MonitoringSettings.Default;
        // The interval must be one of the allowed values exactly; for example, 10 fails even
        // though it lies between 5 and 15.
        if (!MonitoringSettings.AllowedPollIntervalMinutes.Contains(monitoring.PollIntervalMinutes))
        {
            messages.Add(Error("VAL-2001", "Monitoring.PollIntervalMinutes", "Poll interval must be 1, 5, 15, or 30 minutes."));
        }

        // Only one VAL-2002 is added, however many rules have blank names.
        if (monitoring.RepositoryRules.Any(rule => string.IsNullOrWhiteSpace(rule.RepositoryName)))
        {
            messages.Add(Error("VAL-2002", "Monitoring.RepositoryRules", "Repository rules must not contain empty repository names."));
        }

        // Validity depends only on an exact match with the severity text "Error" written by the
        // Error helper. Messages are returned in the order the checks ran.
        return new ValidationResult(!messages.Any(message => message.Severity == "Error"), messages);
    }

    /// <summary>
    /// Severity is plain text. The validity test in Validate compares against this same literal, so
    /// the two must stay in step.
    /// </summary>
    private static ValidationMessage Error(string code, string field, string message)
        => new(code, "Error", field, message);

    private static ValidationMessage Warning(string code, string field, string message)
        => new(code, "Warning", field, message);

    /// <summary>
    /// Mock, OpenAi and Anthropic are the only types that skip the base-URL requirement.
    /// </summary>
    private static bool RequiresBaseUrl(GenAiProviderType type)
        => type is GenAiProviderType.Ollama or GenAiProviderType.OpenAiCompatible or GenAiProviderType.LmStudio or GenAiProviderType.AzureOpenAi or GenAiProviderType.Custom;

    private static bool RequiresModel(GenAiProviderType type)
        => type is GenAiProviderType.Ollama or GenAiProviderType.OpenAiCompatible or GenAiProviderType.OpenAi or GenAiProviderType.Anthropic;

    /// <summary>
    /// These types count as sending code off the machine and therefore need CodeMayLeaveMachine
    /// set.
    /// </summary>
    private static bool IsExternal(GenAiProviderType type)
        => type is GenAiProviderType.OpenAiCompatible or GenAiProviderType.AzureOpenAi or GenAiProviderType.OpenAi or GenAiProviderType.Anthropic or GenAiProviderType.Custom;

    /// <summary>
    /// Adds to the caller's collection rather than returning its own. Common rules run first, then
    /// the rules for Azure DevOps or GitHub types.
    /// </summary>
    private static void ValidateSourceProvider(SourceControlProviderSettings provider, ICollection<ValidationMessage> messages)
    {
        if (string.IsNullOrWhiteSpace(provider.Name))
        {
            messages.Add(Error("VAL-1001", "SourceControl.Providers.Name", "Source provider name is required."));
        }

        // Inclusive 1 to 100, a smaller cap than the 250 allowed for the top-level Azure DevOps
        // page size.
        if (provider.PageSize is < 1 or > 100)
        {
            messages.Add(Error("VAL-1018", $"SourceControl.Providers[{provider.Name}].PageSize", "Source provider page size must be between 1 and 100."));
        }

        if (provider.RequestTimeoutSeconds is < 5 or > 300)
        {
            messages.Add(Error("VAL-1019", $"SourceControl.Providers[{provider.Name}].RequestTimeoutSeconds", "Source provider request timeout must be between 5 and 300 seconds."));
        }

        // Disabled repositories are checked too.
        foreach (var repository in provider.Repositories)
        {
            if (string.IsNullOrWhiteSpace(repository.Name))
            {
                messages.Add(Error("VAL-1011", $"SourceControl.Providers[{provider.Name}].Repositories.Name", "Repository names must not be empty."));
            }

            // A repository whose include and exclude lists both contain blanks still gets only one
            // VAL-1012.
            if (repository.IncludeBranches.Any(string.IsNullOrWhiteSpace)
                || repository.ExcludeBranches.Any(string.IsNullOrWhiteSpace))
            {
                messages.Add(Error("VAL-1012", $"SourceControl.Providers[{provider.Name}].Repositories.Branches", "Branch filters must not contain empty values."));
            }
        }

        // This reuses VAL-1012; the field path shows whether a repository filter or the default
        // target branches caused it.
        if (provider.DefaultTargetBranches.Any(string.IsNullOrWhiteSpace))
        {
            messages.Add(Error("VAL-1012", $"SourceControl.Providers[{provider.Name}].DefaultTargetBranches", "Branch filters must not contain empty values."));
        }

        if (provider.Type == SourceControlProviderType.AzureDevOps)
        {
            // Unlike the top-level organization URL, this base URL is required for an Azure DevOps
            // provider and must be https.
            if (string.IsNullOrWhiteSpace(provider.BaseUrl)
                || !Uri.TryCreate(provider.BaseUrl, UriKind.Absolute, out var organizationUri)
                || organizationUri.Scheme != Uri.UriSchemeHttps)
            {
                messages.Add(Error("VAL-1006", $"SourceControl.Providers[{provider.Name}].BaseUrl", "Azure DevOps provider requires an absolute HTTPS organisation URL."));
            }

            if (string.IsNullOrWhiteSpace(provider.Project))
            {
                messages.Add(Error("VAL-1006", $"SourceControl.Providers[{provider.Name}].Project", "Azure DevOps provider requires a project."));
            }
        }

        if (provider.Type == SourceControlProviderType.GitHub)
        {
            if (string.IsNullOrWhiteSpace(provider.OrganizationOrOwner))
            {
                messages.Add(Error("VAL-1007", $"SourceControl.Providers[{provider.Name}].OrganizationOrOwner", "GitHub provider requires an owner or organisation."));
            }

            // An empty repository list also fails, because Any finds no enabled entry.
            if (!provider.Repositories.Any(repository => repository.IsEnabled))
            {
                messages.Add(Error("VAL-1008", $"SourceControl.Providers[{provider.Name}].Repositories", "GitHub provider requires at least one enabled repository."));
            }

            // The base URL is optional for GitHub. A supplied one passes if it is https, or if it
            // is http pointing at a loopback host.
            if (!string.IsNullOrWhiteSpace(provider.BaseUrl)
                && (!Uri.TryCreate(provider.BaseUrl, UriKind.Absolute, out var apiUri)
                    || (apiUri.Scheme != Uri.UriSchemeHttps && !IsLocalDevelopmentUri(apiUri))))
            {
                messages.Add(Error("VAL-1009", $"SourceControl.Providers[{provider.Name}].BaseUrl", "GitHub API base URL must be an absolute HTTPS URL unless it points to localhost."));
            }
        }
    }

    /// <summary>
    /// Only the http scheme with one of these three hosts qualifies. Uri.Host keeps the brackets
    /// around an IPv6 address, hence the "[::1]" form.
    /// </summary>
    private static bool IsLocalDevelopmentUri(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttp
           && (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Host, "[::1]", StringComparison.OrdinalIgnoreCase));
}
