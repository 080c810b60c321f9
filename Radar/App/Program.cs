/*
 * Builds and runs the local Blazor server app. It registers settings, secret storage, licensing,
 * onboarding, source-control providers, review, comment-posting and author-opinion services in the
 * container, builds the host, adds error and status-code pages, antiforgery and static files, and
 * maps the root App component with interactive server rendering. Most services are singletons that
 * live for the whole process. The workflow-facing ones are scoped, and in server rendering a scope
 * lasts for one user circuit. A singleton that takes a scoped service fails the container's scope
 * check in Development.
 */
using Radar.App.Components;
using Radar.AzureDevOps;
using Radar.Application.AuthorOpinion;
using Radar.Application.Browser;
using Radar.Application.Comments;
using Radar.Application.GenAI;
using Radar.Application.Licensing;
using Radar.Application.Monitoring;
using Radar.Application.Onboarding;
using Radar.Application.PullRequests;
using Radar.Application.Reviews;
using Radar.App.Services;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Browser;
using Radar.Domain.Comments;
using Radar.Domain.Diagnostics;
using Radar.Domain.Inbox;
using Radar.Domain.Licensing;
using Radar.Domain.Onboarding;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Domain.Validation;
using Radar.GenAI;
using Radar.GitHub;
using Radar.Persistence.AuthorOpinionHistory;
using Radar.Persistence.CommentPostingAudit;
using Radar.Persistence.Inbox;
using Radar.Persistence.Onboarding;
using Radar.Persistence.ReviewHistory;
using Radar.Persistence.Secrets;
using Radar.Persistence.Settings;

// CreateBuilder loads configuration from appsettings, environment variables and the command line,
// and ConfigurationFeatureFlags reads its "Features" switches from that configuration.
var builder = WebApplication.CreateBuilder(args);

// The README starts the app from its build output in any environment, so its static assets are served from there too.
builder.WebHost.UseStaticWebAssets();

// Interactive server components run the UI over a live connection per browser tab, which is what
// gives scoped services their per-circuit lifetime.
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

// The settings services depend on one another in this order: the path provider locates the file,
// the validator checks it, and the file-backed service loads and saves it.
builder.Services.AddSingleton<ISettingsPathProvider, LocalRadarPathProvider>();
builder.Services.AddSingleton<IRadarSettingsValidator, RadarSettingsValidator>();
builder.Services.AddSingleton<ISettingsService, FileSettingsService>();
builder.Services.AddSingleton<ISecretRedactor, SecretRedactor>();
builder.Services.AddSingleton<IStoreCorruptionNotifier, StoreCorruptionNotifier>();
// The store is chosen once at startup by operating system. SecretMigrationService is registered
// only on Windows, so a consumer on another system cannot resolve it and must cope with its
// absence.
if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<SecretMigrationService>();
    builder.Services.AddSingleton<ISecretStore, WindowsDpapiSecretStore>();
}
else
{
    builder.Services.AddSingleton<ISecretStore, DevelopmentFileSecretStore>();
}

builder.Services.AddSingleton<IFeatureFlags, ConfigurationFeatureFlags>();
builder.Services.AddSingleton<IHostRuntimeInfo, LocalHostRuntimeInfo>();
// This picker never shows a dialog; it reports itself unavailable and returns null, so folders are
// entered as text.
builder.Services.AddSingleton<IFolderPicker, UnavailableFolderPicker>();
builder.Services.AddSingleton<IOutputFolderProbe, OutputFolderProbe>();
builder.Services.AddSingleton<IOnboardingStateStore, JsonOnboardingStateStore>();
builder.Services.AddSingleton<IOnboardingStateService, OnboardingStateService>();
builder.Services.AddSingleton<IBuildInfoProvider, BuildInfoProvider>();
builder.Services.AddSingleton<IRadarEnvironment, RadarEnvironment>();
// The first commit holds no public key: the ring is empty, so every key is refused with its code.
builder.Services.AddSingleton(new LicensePublicKeyRing(new Dictionary<string, byte[]>()));
// The codec, verifier, clock, repository, state service and gate are registered together, and the
// key ring above is the only public-key source registered here.
builder.Services.AddSingleton<ILicenseKeyCodec, LicenseKeyCodec>();
builder.Services.AddSingleton<ILicenseVerifier, LicenseVerifier>();
builder.Services.AddSingleton<ILicenseClock, SystemLicenseClock>();
builder.Services.AddSingleton<ILicenseRepository, LicenseRepository>();
builder.Services.AddSingleton<ILicenseStateService, LicenseStateService>();
builder.Services.AddSingleton<IFeatureGate, FeatureGate>();

// These extension methods add the GenAI client and the Azure DevOps and GitHub provider services
// in one call each.
builder.Services.AddRadarGenAI();
builder.Services.AddRadarAzureDevOps();
builder.Services.AddRadarGitHub();
builder.Services.AddSingleton<IProviderConfigurationValidator, ProviderConfigurationValidator>();
// Connectivity checks and pull request refresh are scoped, so each circuit gets its own instance.
builder.Services.AddScoped<IProviderConnectivityService, ProviderConnectivityService>();
builder.Services.AddScoped<IPullRequestRefreshService, PullRequestRefreshService>();
builder.Services.AddSingleton<IFileChangeClassifier, FileChangeClassifier>();
builder.Services.AddScoped<IPullRequestReviewContextBuilder, PullRequestReviewContextBuilder>();
// The JSON-backed history and inbox stores are singletons, so one instance serves every circuit.
builder.Services.AddSingleton<IReviewHistoryStore, JsonReviewHistoryStore>();
builder.Services.AddSingleton<IInboxStore, JsonInboxStore>();
builder.Services.AddScoped<InboxWorkflowService>();
builder.Services.AddSingleton<IReviewExecutionCoordinator, ReviewExecutionCoordinator>();
builder.Services.AddSingleton<IReviewProfileCatalog, ReviewProfileCatalog>();
builder.Services.AddSingleton<IReviewPromptBuilder, ReviewPromptBuilder>();
builder.Services.AddSingleton<IReviewResponseParser, ReviewResponseParser>();
builder.Services.AddSingleton<IFindingEvidenceService, FindingEvidenceService>();
builder.Services.AddSingleton<IFindingVerificationService, FindingVerificationService>();
builder.Services.AddSingleton<IReviewMarkdownRenderer, ReviewMarkdownRenderer>();
builder.Services.AddSingleton<IReviewOutputWriter, ReviewOutputWriter>();
// The orchestrator is scoped, like the context builder it sits beside, while the prompt, parser,
// evidence, renderer and writer services it works with are shared singletons.
builder.Services.AddScoped<IReviewOrchestrator, ReviewOrchestrator>();
builder.Services.AddSingleton<IMarkdownPreviewRenderer, MarkdigMarkdownPreviewRenderer>();
builder.Services.AddSingleton<IReviewPreviewService, ReviewPreviewService>();
builder.Services.AddSingleton<IReviewHistoryQueryService, ReviewHistoryQueryService>();
builder.Services.AddSingleton<IReviewRerunService, ReviewRerunService>();
builder.Services.AddSingleton<IReviewFileActionService, ReviewFileActionService>();
builder.Services.AddSingleton<IExternalUrlLauncher, ExternalUrlLauncher>();
builder.Services.AddSingleton<ICommentExtractionService, CommentExtractionService>();
builder.Services.AddSingleton<ICommentDraftService, CommentDraftService>();
// The posting audit store and service are singletons, while the registry, planner and workflow
// that post comments are scoped per circuit.
builder.Services.AddSingleton<ICommentPostingAuditStore, JsonCommentPostingAuditStore>();
builder.Services.AddSingleton<ICommentPostingAuditService, CommentPostingAuditService>();
builder.Services.AddScoped<ISourceControlCommentPostingRegistry, SourceControlCommentPostingRegistry>();
builder.Services.AddScoped<ICommentPostingPlanner, CommentPostingPlanner>();
builder.Services.AddScoped<ICommentPostingWorkflowService, CommentPostingWorkflowService>();
// The author-opinion services repeat the review layout: a JSON history store, prompt builder,
// parser, renderer and writer, a scoped workflow, and singleton preview, query, rerun and
// file-action services.
builder.Services.AddSingleton<IAuthorOpinionHistoryStore, JsonAuthorOpinionHistoryStore>();
builder.Services.AddSingleton<IAuthorOpinionPromptBuilder, AuthorOpinionPromptBuilder>();
builder.Services.AddSingleton<IAuthorOpinionResponseParser, AuthorOpinionResponseParser>();
builder.Services.AddSingleton<IAuthorOpinionMarkdownRenderer, AuthorOpinionMarkdownRenderer>();
builder.Services.AddSingleton<IAuthorOpinionOutputWriter, AuthorOpinionOutputWriter>();
builder.Services.AddScoped<IAuthorOpinionWorkflowService, AuthorOpinionWorkflowService>();
builder.Services.AddSingleton<IAuthorOpinionPreviewService, AuthorOpinionPreviewService>();
builder.Services.AddSingleton<IAuthorOpinionHistoryQueryService, AuthorOpinionHistoryQueryService>();
builder.Services.AddSingleton<IAuthorOpinionRerunService, AuthorOpinionRerunService>();
builder.Services.AddSingleton<IAuthorOpinionFileActionService, AuthorOpinionFileActionService>();

// Build fixes the container, so every registration has to come before this line.
var app = builder.Build();

// Outside Development, unhandled exceptions re-execute the /not-found page in a fresh scope. In
// Development, WebApplication shows its developer exception page instead.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/not-found", createScopeForErrors: true);
}

// This applies in every environment: a response with an error status and no body, such as a 404,
// is re-rendered through /not-found.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
// Razor component endpoints carry antiforgery metadata, and a form post to them fails when this
// middleware is absent.
app.UseAntiforgery();

// UseStaticFiles serves files straight from the web root, while MapStaticAssets serves the assets
// listed in the build's static asset manifest.
app.UseStaticFiles();
app.MapStaticAssets();
// App is the root component, and every page renders inside it with server interactivity.
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

// Run blocks until the host shuts down.
app.Run();

public partial class Program;
