using Radar.App.Components;
using Radar.App.Services;
using Radar.Domain.Diagnostics;
using Radar.Domain.Licensing;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Domain.Validation;
using Radar.Persistence.Secrets;
using Radar.Persistence.Settings;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

builder.Services.AddSingleton<ISettingsPathProvider, LocalRadarPathProvider>();
builder.Services.AddSingleton<IRadarSettingsValidator, RadarSettingsValidator>();
builder.Services.AddSingleton<ISettingsService, FileSettingsService>();
builder.Services.AddSingleton<ISecretRedactor, SecretRedactor>();
builder.Services.AddSingleton<IStoreCorruptionNotifier, StoreCorruptionNotifier>();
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
builder.Services.AddSingleton<IBuildInfoProvider, BuildInfoProvider>();
builder.Services.AddSingleton<IRadarEnvironment, RadarEnvironment>();

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/not-found", createScopeForErrors: true);
}

app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();

app.UseStaticFiles();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();

public partial class Program;
