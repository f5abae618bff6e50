using Microsoft.Extensions.Logging.Abstractions;
using WaterIngestionService.Csv;
using WaterIngestionService.Data;
using WaterIngestionService.EyeOnWater;
using WaterIngestionService.My360;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;
using static Microsoft.Extensions.Options.Options;

namespace WaterIngestionService.Tests;

/// <summary>The portal stand-in, started once for the portal client tests with data the test writes.</summary>
public sealed class PortalStandIn : IAsyncLifetime
{
    // Sessions and access tokens live three seconds, so a test can outlast one.
    private const string Data = """
        {
          "eyeOnWater": { "username": "eow-user", "password": "eow-pass", "sessionSeconds": 3,
            "meters": [ { "uuid": "u-1", "meterId": "E1" }, { "uuid": "u-2", "meterId": "E2" } ] },
          "my360": { "username": "m-user", "password": "m-pass", "clientId": "my360-app", "userId": "user-1", "siteId": "S1",
            "tokenSeconds": 3, "accounts": [ { "accountNumber": "A1", "meters": [ { "meterNumber": "W1", "miuId": "9001" } ] } ] },
          "readings": [
            { "meter": "E1", "start": "2026-12-01T22:00:00", "register": 100, "gallons": [1, 2, 3, 4] },
            { "meter": "E2", "start": "2026-12-02T05:00:00", "register": 0, "gallons": [0.5] },
            { "meter": "W1", "start": "2026-12-01T23:00:00", "register": 50, "gallons": [1, 2, 3] },
            { "meter": "W9", "start": "2026-12-02T00:00:00", "register": 0, "gallons": [8] } ]
        }
        """;

    private readonly string _dataFile = Path.GetTempFileName();
    public StandInProcess Process { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and the port StartListeningAsync returns is the
        // one BaseUrl then uses.
        await File.WriteAllTextAsync(_dataFile, Data);
        (Process, var port) = await StandInProcess.StartListeningAsync("stubs/WaterPortals/WaterPortals", "--urls", "http://127.0.0.1:0", "--data", _dataFile);
        BaseUrl = $"http://127.0.0.1:{port}";
    }

    public Task DisposeAsync()
    {
        Process.Dispose();
        File.Delete(_dataFile);
        return Task.CompletedTask;
    }
}

public class PortalClientTests(PortalStandIn portal) : IClassFixture<PortalStandIn>
{
    /// <summary>
    /// E1 and W1 also have hours on 1 December, so the tests can check that rows before the window
    /// are left out.
    /// </summary>
    private static readonly IngestionWindow Window = new(new DateTime(2026, 12, 2), new DateTime(2026, 12, 2));

    private EyeOnWaterClient EyeOnWater(Action<EyeOnWaterOptions>? change = null)
    {
        var options = new EyeOnWaterOptions { BaseUrl = portal.BaseUrl, Username = "eow-user", Password = "eow-pass", MeterUuid = "u-1", ExportPollSeconds = 0 };
        change?.Invoke(options);
        return new EyeOnWaterClient(Create(options),
            new WaterReadingCsvParser(Create(new CsvColumnOptions()), NullLogger<WaterReadingCsvParser>.Instance),
            NullLogger<EyeOnWaterClient>.Instance);
    }

    private My360Client My360(string password = "m-pass", string scope = "openid profile offline_access") => new(
        Create(new My360Options
        {
            Username = "m-user",
            Password = password,
            IdentityAuthority = portal.BaseUrl + "/identity",
            RedirectUri = portal.BaseUrl + "/app/",
            AccountsApiBaseUrl = portal.BaseUrl + "/accounts",
            ConsumptionApiBaseUrl = portal.BaseUrl + "/consumptionservice",
            TokenRefreshSkewSeconds = 0,
            Scope = scope,
        }),
        new My360UsageParser(NullLogger<My360UsageParser>.Instance),
        NullLogger<My360Client>.Instance);

    [Fact]
    public async Task EyeOnWater_FetchAsync_ReturnsEveryMetersRowsOfTheWindowOnly()
    {
        using var client = EyeOnWater();

        var rows = await client.FetchAsync(Window, default);

        // E1's register starts at 100 and adds each hour's gallons, 1 at 22:00 and 2 at 23:00, so
        // the 00:00 hour reads 100+1+2+3=106 and the 01:00 hour 110; E2 appears though only u-1 is
        // configured, so the client is expected to ask for every meter of the account.
        Assert.Equal(
            [("E1", new DateTime(2026, 12, 2, 0, 0, 0), 3m, (decimal?)106m), ("E1", new DateTime(2026, 12, 2, 1, 0, 0), 4m, 110m), ("E2", new DateTime(2026, 12, 2, 5, 0, 0), 0.5m, 0.5m)],
            rows.Select(r => (r.ExternalMeterId, r.ReadTimeLocal, r.Gallons, r.RegisterRead)));
    }

    [Fact]
    public async Task EyeOnWater_SignsInAgain_WhenThePortalHasEndedTheSession()
    {
        using var client = EyeOnWater();
        await client.FetchAsync(Window, default);
        await Task.Delay(TimeSpan.FromSeconds(3.5));

        Assert.Equal(3, (await client.FetchAsync(Window, default)).Count);
    }

    [Fact]
    public async Task EyeOnWater_WrongPasswordAndMissingMeterUuid_AreTypedFailures()
    {
        using var wrongPassword = EyeOnWater(o => o.Password = "wrong");
        using var noMeter = EyeOnWater(o => o.MeterUuid = "");

        await Assert.ThrowsAsync<EyeOnWaterAuthException>(() => wrongPassword.FetchAsync(Window, default));
        await Assert.ThrowsAsync<EyeOnWaterNotConfiguredException>(() => noMeter.FetchAsync(Window, default));
    }

    [Fact]
    public async Task My360_FetchAsync_ReturnsTheLoginsMeterRowsOfTheWindowOnly()
    {
        using var client = My360();

        var rows = await client.FetchAsync(Window, default);

        Assert.Equal(
            [("W1", new DateTime(2026, 12, 2, 0, 59, 0), 2m, (decimal?)53m), ("W1", new DateTime(2026, 12, 2, 1, 59, 0), 3m, 56m)],
            rows.Select(r => (r.ExternalMeterId, r.ReadTimeLocal, r.Gallons, r.RegisterRead)));
    }

    [Fact]
    public async Task My360_AfterTheAccessTokenExpires_RenewsWithTheRefreshToken_OrSignsInAgainWithoutOne()
    {
        using var client = My360();
        // Without offline_access no refresh token is issued, so the next fetch signs in again
        // while the identity server's sign-in cookie still lives.
        using var noRefresh = My360(scope: "openid profile");
        // Both clients sign in before the wait, so their 3-second access tokens have expired when
        // they fetch again.
        await client.FetchAsync(Window, default);
        await noRefresh.FetchAsync(Window, default);
        await Task.Delay(TimeSpan.FromSeconds(3.5));

        Assert.Equal(2, (await client.FetchAsync(Window, default)).Count);
        Assert.Contains(portal.Process.Lines, l => l.Contains("(refresh_token grant)"));
        // Two rows again show that the client without a refresh token still got a working access
        // token.
        Assert.Equal(2, (await noRefresh.FetchAsync(Window, default)).Count);
    }

    [Fact]
    public async Task My360_WrongPassword_IsAnAuthFailure()
    {
        using var client = My360(password: "wrong");

        await Assert.ThrowsAsync<WaterPortalAuthException>(() => client.FetchAsync(Window, default));
    }
}
