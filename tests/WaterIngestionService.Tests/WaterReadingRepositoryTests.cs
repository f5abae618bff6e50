using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using WaterIngestionService.Data;
using WaterIngestionService.Models;

namespace WaterIngestionService.Tests;

public class WaterReadingRepositoryTests
{
    [Fact]
    public async Task Repository_ReadsTheWindowAndUpsertsReadings_AgainstTheDatabaseStandIn()
    {
        var (db, port) = await StandInProcess.StartListeningAsync("stubs/MesDatabase/MesDatabase", "--port", "0", "--start-date", "2026-11-01");
        using var _ = db;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:MES"] = $"Server=tcp:127.0.0.1,{port};Database=MES;User ID=water;Password=water;Encrypt=False",
        }).Build();
        var repository = new WaterReadingRepository(configuration, NullLogger<WaterReadingRepository>.Instance);

        Assert.Equal(new IngestionWindow(new DateTime(2026, 11, 1), DateTime.Today),
            await repository.GetIngestionWindowAsync("EYEONWATER", default));

        WaterReadingRow[] rows = [Row("M1", 1, 1.5m, 100.5m), Row("M1", 2, 2m, 102.5m), Row("M2", 1, 0m, null)];
        // The first two counts are rows received and rows inserted. All three rows are new here.
        Assert.Equal(new UpsertResult(3, 3, 0, 0, 2), await repository.UpsertReadingsAsync("EYEONWATER", rows, default));
        // Sending the identical rows again inserts nothing.
        Assert.Equal(new UpsertResult(3, 0, 0, 0, 0), await repository.UpsertReadingsAsync("EYEONWATER", rows, default));
        // Changing only M2's hour-1 values gives the third count a value of 1 and leaves the
        // inserted count at 0.
        rows[2] = Row("M2", 1, 0.25m, 7m);
        Assert.Equal(new UpsertResult(3, 0, 1, 0, 0), await repository.UpsertReadingsAsync("EYEONWATER", rows, default));

        // All rows are dated 2026-12-03, so the window now starts on that day instead of
        // 2026-11-01.
        Assert.Equal(new IngestionWindow(new DateTime(2026, 12, 3), DateTime.Today),
            await repository.GetIngestionWindowAsync("EYEONWATER", default));
    }

    /// <summary>
    /// Every row falls on 2026-12-03, and the hour argument is the only thing that separates
    /// readings for the same meter.
    /// </summary>
    private static WaterReadingRow Row(string meter, int hour, decimal gallons, decimal? register) =>
        new() { ExternalMeterId = meter, ReadTimeLocal = new DateTime(2026, 12, 3, hour, 0, 0), Gallons = gallons, RegisterRead = register };
}
