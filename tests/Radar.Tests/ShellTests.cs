/*
 * HTTP tests that render pages through the factory's test client. They check that the layout shell
 * wraps a 404 page, that the old dashboard route redirects, and what the settings page shows.
 */
using System.Net;

namespace Radar.Tests;

public sealed class ShellTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public ShellTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task UnknownRouteShowsNotFoundPageInsideTheShell()
    {
        var client = _factory.CreateClient();

        var response = await client.GetAsync("/no-such-page");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Page not found", html);
        // The navigation links appear on a not-found page as well, which shows that the page is
        // rendered inside the layout.
        foreach (var link in new[] { "Inbox", "Pull Requests", "Review History", "Author Opinions", "Settings" })
        {
            Assert.Contains(link, html);
        }

        // Requires a version label such as "v1.2" right after a tag closes.
        Assert.Matches(@">v\d+\.\d+", html);
    }

    [Fact]
    public async Task DashboardRedirectsToInbox()
    {
        // Redirects are not followed, so the 302 and its Location header stay visible.
        var client = _factory.CreateClient(new() { AllowAutoRedirect = false });

        var response = await client.GetAsync("/dashboard");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Location may be relative; resolving it against a dummy base gives a path to compare.
        Assert.Equal("/", new Uri(new Uri("http://localhost"), response.Headers.Location!).AbsolutePath);
    }

    [Fact]
    public async Task SettingsPageHostsProvidersAndRulesWithTheLocalProviderStatus()
    {
        var html = await _factory.CreateClient().GetStringAsync("/settings");

        Assert.Contains("Local only", html);
        Assert.Contains("Configured providers", html);
        Assert.Contains("Save rules", html);
    }
}
