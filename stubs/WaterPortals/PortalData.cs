// Part of the water-portals stand-in: the data file it is started with, and the hourly readings in it.
using System.Security.Cryptography;
using System.Text.Json;

namespace WaterPortals;

public sealed record PortalData(EyeOnWaterAccount EyeOnWater, My360Account My360, List<MeterSeries> Readings)
{
    public static PortalData Load(string path) =>
        JsonSerializer.Deserialize<PortalData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"{path} holds no portal data.");

    /// <summary>A meter's hours whose start falls on a date from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
    public IEnumerable<HourlyReading> Hours(string meter, DateTime from, DateTime to) =>
        Readings.Where(s => s.Meter == meter).SelectMany(s => s.Hours()).Where(h => h.Start.Date >= from.Date && h.Start.Date <= to.Date);

    /// <summary>A random id for the sessions, tasks, codes and tokens that both portals hand out.</summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

public sealed record EyeOnWaterAccount(string Username, string Password, int SessionSeconds, List<EyeOnWaterMeter> Meters);

public sealed record EyeOnWaterMeter(string Uuid, string MeterId);

public sealed record My360Account(
    string Username, string Password, string ClientId, string UserId, string SiteId, int TokenSeconds, List<My360AccountEntry> Accounts);

public sealed record My360AccountEntry(string AccountNumber, List<My360Meter> Meters);

public sealed record My360Meter(string MeterNumber, string MiuId);

public sealed record HourlyReading(DateTime Start, decimal Gallons, decimal Register);

/// <summary>A meter's consecutive hours from <paramref name="Start"/>: the gallons of each hour, the register before the first.</summary>
public sealed record MeterSeries(string Meter, DateTime Start, decimal Register, List<decimal> Gallons)
{
    public IEnumerable<HourlyReading> Hours()
    {
        var register = Register;
        for (var i = 0; i < Gallons.Count; i++)
        {
            register += Gallons[i];
            yield return new HourlyReading(Start.AddHours(i), Gallons[i], register);
        }
    }
}
