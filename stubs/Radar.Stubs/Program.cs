/*
 * Command-line entry for the stand-in servers (Azure DevOps, GitHub, GenAI providers).
 *   dotnet run --project stubs/Radar.Stubs -- [--urls "http://127.0.0.1:1234;https://127.0.0.1:5443"]
 *       [--data stubs/data] [--cert-dir DIR] [--trust false]
 * Without --urls it listens on the defaults in StubServerOptions.DefaultUrls.
 */
using Radar.Stubs;

var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
var options = new StubServerOptions(settings["data"] ?? StubServer.DefaultDataDirectory)
{
    Urls = settings["urls"]?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? StubServerOptions.DefaultUrls,
    CertificateDirectory = settings["cert-dir"],
    TrustCertificate = !string.Equals(settings["trust"], "false", StringComparison.OrdinalIgnoreCase),
    LogRequests = true
};

await using var server = await StubServer.StartAsync(options);
Console.WriteLine("Radar stubs listening on: " + string.Join(", ", server.Addresses));
if (server.CertificateFiles is { } certificate)
    Console.WriteLine($"HTTPS certificate: {certificate.PemPath} (trusted in CurrentUser\\Root: {options.TrustCertificate})");
if (server.HttpsBaseUrl is not null)
    Console.WriteLine($"Azure DevOps organization URL: {server.AzureDevOpsOrganizationUrl}  project: {server.AzureDevOpsProject}");
await server.App.WaitForShutdownAsync();
