namespace WaterIngestionService.Tests;

public class ServiceTests(PortalStandIn portal) : IClassFixture<PortalStandIn>
{
    [Fact]
    public async Task Service_StoresBothPortalsReadings_InTheDatabaseStandIn_ThenStopsCleanly()
    {
        var (db, dbPort) = await StandInProcess.StartListeningAsync("stubs/MesDatabase/MesDatabase", "--port", "0", "--start-date", "2026-12-01");
        using var _ = db;
        // Double underscores in the variable names map to nested configuration keys. Both portals
        // point at the same fixture base URL under different paths.
        using var service = StandInProcess.Start("src/WaterIngestionService", new Dictionary<string, string>
        {
            ["DOTNET_ENVIRONMENT"] = "Production",
            ["ConnectionStrings__MES"] = $"Server=tcp:127.0.0.1,{dbPort};Database=MES;User ID=water;Password=water;Encrypt=False",
            ["WaterIngestion__TickSeconds"] = "5",
            ["EyeOnWater__BaseUrl"] = portal.BaseUrl,
            ["EyeOnWater__Username"] = "eow-user",
            ["EyeOnWater__MeterUuid"] = "u-1",
            ["EyeOnWater__ExportPollSeconds"] = "0",
            ["EYEONWATER_PASSWORD"] = "eow-pass",
            ["My360__Username"] = "m-user",
            ["My360__IdentityAuthority"] = portal.BaseUrl + "/identity",
            ["My360__RedirectUri"] = portal.BaseUrl + "/app/",
            ["My360__AccountsApiBaseUrl"] = portal.BaseUrl + "/accounts",
            ["My360__ConsumptionApiBaseUrl"] = portal.BaseUrl + "/consumptionservice",
            ["MY360_PASSWORD"] = "m-pass",
        });

        // Waiting for the startup line first shows that both portals were scheduled before the
        // test looks for any database writes.
        await service.WaitForLineAsync(l => l.Contains("started for 2 portal(s): EYEONWATER every 10 min, MY360 every 10 min."));
        // The portal data holds five of E1's and E2's hours from 2026-12-01 on, and three of W1's.
        await db.WaitForLineAsync(l => l.StartsWith("SWV.UpsertWaterMeterReadings EYEONWATER: received 5, inserted 5"));
        // MY360 is the portal that supplies W1, so its batch is W1's three hours.
        await db.WaitForLineAsync(l => l.StartsWith("SWV.UpsertWaterMeterReadings MY360: received 3, inserted 3"));

        // The stopped line is only checked after StopAsync returns, so it has to be written during
        // shutdown.
        await service.StopAsync();
        Assert.Contains(service.Lines, l => l.Contains("Water ingestion service stopped."));
    }
}
