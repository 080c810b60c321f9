/*
 * Tests the trial and license-key flow with a controllable clock. LicenseApp derives a host from
 * RadarAppFactory whose ILicenseClock is a settable TestClock, and tests move Today to step
 * through the trial. Status comes from the license state service, generation permission from the
 * feature gate, and the stored trial and key from the license repository. The license settings
 * page is rendered through the test server. Each test owns its LicenseApp, so trial state does not
 * carry over between tests.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Licensing;

namespace Radar.Tests;

public sealed class LicenseTests
{
    private static readonly DateOnly Day0 = new(2025, 3, 1);

    [Fact]
    public async Task FirstRunStartsTheTrialAndCountsDown()
    {
        using var app = new LicenseApp(Day0);

        var html = await app.Factory.CreateClient().GetStringAsync("/settings/license");
        // The first page load starts the trial, and the stored state has both dates set to the
        // first day.
        Assert.Contains("Trial — 14 days left", html);
        Assert.Contains("14 of 14 days left", html);
        Assert.Equal(new TrialState(Day0, Day0), await app.Service<ILicenseRepository>().GetTrialStateAsync(default));

        // Thirteen days later one of the fourteen days remains and generation is still allowed.
        app.Clock.Today = Day0.AddDays(13);
        var status = await app.Service<ILicenseStateService>().GetStatusAsync();
        Assert.Equal((LicenseStatusKind.Trial, 1), (status.Kind, status.TrialDaysRemaining));
        Assert.True((await app.Service<IFeatureGate>().CanGenerateAsync(default)).CanGenerate);
    }

    [Fact]
    public async Task TrialEndsAfter14DaysAndBlocksGenerationOnly()
    {
        using var app = new LicenseApp(Day0);
        // A trial stored as starting fifteen days earlier is past its fourteen days. Status must
        // be TrialExpired, and only generation is blocked.
        await app.Service<ILicenseRepository>().SetTrialStateAsync(new TrialState(Day0.AddDays(-15), Day0.AddDays(-15)), default);

        var status = await app.Service<ILicenseStateService>().GetStatusAsync();
        var decision = await app.Service<IFeatureGate>().CanGenerateAsync(default);

        Assert.Equal((LicenseStatusKind.TrialExpired, LicenseErrorCodes.TrialExpired), (status.Kind, status.Code));
        Assert.False(decision.CanGenerate);
        Assert.Equal(LicenseErrorCodes.TrialExpired, decision.Code);
        var html = await app.Factory.CreateClient().GetStringAsync("/settings/license");
        Assert.Contains("Your 14-day trial has ended. History, packs, and settings stay available.", html);
        Assert.Contains("Trial ended.", html);
    }

    [Fact]
    public async Task ClockSetBackDoesNotGiveTrialDaysBack()
    {
        using var app = new LicenseApp(Day0);
        var licenseState = app.Service<ILicenseStateService>();
        await licenseState.GetStatusAsync();

        app.Clock.Today = Day0.AddDays(10);
        // Day 10 leaves 14 - 10 = 4 days. Moving the clock back to day 2, or thirty days before
        // the start, still reports 4, so remaining days do not grow when the clock goes back.
        Assert.Equal(4, (await licenseState.GetStatusAsync()).TrialDaysRemaining);
        app.Clock.Today = Day0.AddDays(2);
        Assert.Equal(4, (await licenseState.GetStatusAsync()).TrialDaysRemaining);
        app.Clock.Today = Day0.AddDays(-30);
        Assert.Equal(4, (await licenseState.GetStatusAsync()).TrialDaysRemaining);

        app.Clock.Today = Day0.AddDays(14);
        // On day 14 the trial is expired, and moving back to day 5 afterwards does not reopen it.
        Assert.Equal(LicenseStatusKind.TrialExpired, (await licenseState.GetStatusAsync()).Kind);
        app.Clock.Today = Day0.AddDays(5);
        Assert.Equal(LicenseStatusKind.TrialExpired, (await licenseState.GetStatusAsync()).Kind);
        Assert.False((await app.Service<IFeatureGate>().CanGenerateAsync(default)).CanGenerate);
    }

    [Fact]
    public async Task MadeUpKeyIsRefusedWithItsCodeAndNothingIsStored()
    {
        using var app = new LicenseApp(Day0);
        var licenseState = app.Service<ILicenseStateService>();
        var codec = app.Service<ILicenseKeyCodec>();
        var changes = 0;
        licenseState.StatusChanged += () => changes++;
        var payload = new LicensePayload(1, "made-up", "A User", "user@example.com", LicenseTier.Personal, 1, Day0, Day0.AddYears(1));
        var madeUpKey = codec.EncodeKey(codec.SerializePayload(payload)!, new byte[64]);
        // The same key is broken into twenty-character lines joined by CRLF and spaces. It still
        // reaches UnknownKeyId rather than Unparseable, so whitespace and line breaks are dropped
        // before decoding. The key id made-up is what gets it refused.
        var wrappedKey = string.Join("\r\n  ", madeUpKey.Chunk(20).Select(chunk => new string(chunk)));

        var unparseable = await licenseState.ApplyLicenseKeyAsync("RADAR-not-a-key");
        var unknownKeyId = await licenseState.ApplyLicenseKeyAsync(wrappedKey);

        Assert.Equal((false, LicenseErrorCodes.Unparseable), (unparseable.IsValid, unparseable.Code));
        Assert.Equal((false, LicenseErrorCodes.UnknownKeyId), (unknownKeyId.IsValid, unknownKeyId.Code));
        Assert.Null(await app.Service<ILicenseRepository>().GetLicenseKeyAsync(default));
        // A refused key stores nothing, raises no StatusChanged and leaves the trial running.
        Assert.Equal(0, changes);
        Assert.Equal(LicenseStatusKind.Trial, (await licenseState.GetStatusAsync()).Kind);
    }

    private sealed class TestClock : ILicenseClock
    {
        public DateOnly Today { get; set; }
    }

    private sealed class LicenseApp : IDisposable
    {
        private readonly RadarAppFactory _root = new();

        public LicenseApp(DateOnly today)
        {
            Clock = new TestClock { Today = today };
            // The clock instance is registered as a singleton, so setting Clock.Today is seen by
            // the services of Factory.
            Factory = _root.WithWebHostBuilder(builder =>
                builder.ConfigureTestServices(services => services.AddSingleton<ILicenseClock>(Clock)));
        }

        public TestClock Clock { get; }

        public WebApplicationFactory<Program> Factory { get; }

        public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

        public void Dispose()
        {
            // The derived factory is disposed before the root it was built from.
            Factory.Dispose();
            _root.Dispose();
        }
    }
}
