// Part of the MES database stand-in: the two stored procedures' work, kept in memory.
namespace MesDatabase;

public sealed record Reading(string MeterId, DateTime ReadTimeLocal, decimal Gallons, decimal? RegisterRead);

public sealed record UpsertCounts(int Received, int Inserted, int Updated, int Skipped, int Registered);

public sealed class MesStore(DateTime startDate, IEnumerable<string> inactiveMeters)
{
    private readonly HashSet<string> _inactive = new(inactiveMeters, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Portal, string Meter, DateTime Time), Reading> _readings = [];
    private readonly HashSet<(string Portal, string Meter)> _meters = [];
    private readonly Lock _gate = new();

    /// <summary>SWV.GetWaterIngestionWindow: from the newest stored reading's date (else the start date) to today.</summary>
    public (DateTime StartDate, DateTime EndDate) Window(string portal)
    {
        lock (_gate)
        {
            var times = _readings.Keys.Where(k => k.Portal == portal).Select(k => k.Time).ToList();
            return ((times.Count == 0 ? startDate : times.Max()).Date, DateTime.Today);
        }
    }

    /// <summary>SWV.UpsertWaterMeterReadings: each reading keyed by portal, meter and read time.</summary>
    public UpsertCounts Upsert(string portal, IReadOnlyList<Reading> rows)
    {
        int inserted = 0, updated = 0, skipped = 0, registered = 0;
        lock (_gate)
        {
            foreach (var row in rows)
            {
                if (_inactive.Contains(row.MeterId)) { skipped++; continue; }
                if (_meters.Add((portal, row.MeterId))) registered++;

                var key = (portal, row.MeterId, row.ReadTimeLocal);
                if (!_readings.TryGetValue(key, out var known)) inserted++;
                else if (known.Gallons != row.Gallons || known.RegisterRead != row.RegisterRead) updated++;
                else continue;
                _readings[key] = row;
            }
        }
        return new UpsertCounts(rows.Count, inserted, updated, skipped, registered);
    }
}
