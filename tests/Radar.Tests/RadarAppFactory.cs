/*
 * Hosts the real app in memory for tests, pointing its settings and secret files at a fresh temp
 * folder that is deleted on dispose. Tests resolve app services from that same host through a
 * shortcut.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Settings;

namespace Radar.Tests;

/// <summary>
/// Starts the app through its own Program with settings, secrets and packs in a temp folder.
/// </summary>
public sealed class RadarAppFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The folder is created with the factory, so every test that shares one factory instance
    /// writes into the same folder.
    /// </summary>
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("radar-tests-").FullName;

    public T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
            services.AddSingleton<ISettingsPathProvider>(new TempPathProvider(DataDirectory)));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Deletion runs after the host is disposed. An IOException leaves the folder behind rather
        // than failing teardown.
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }

    private sealed record TempPathProvider(string Root) : ISettingsPathProvider
    {
        public string SettingsFilePath => Path.Combine(Root, "settings.json");

        public string SecretFilePath => Path.Combine(Root, "development-secrets.json");
    }
}
