using System.Globalization;
using System.Text.Json;
using WaterIngestionService.Models;
using WaterIngestionService.Portals;

namespace WaterIngestionService.My360;

/// <summary>
/// Parses my360's nested usage JSON into uniform rows (one per hour).
///
/// Shape: a response is an array of meters; each meter nests its hourly
/// consumption under <c>monthlyconsumption[] → dailyconsumption[] →
/// hourlyconsumption[]</c>. Every hourly node carries <c>meternumber</c>,
/// <c>consumption</c>, <c>reading</c> and <c>datetime</c>, as strings or numbers.
///
/// <c>datetime</c> marks the end of the hour; <see cref="WaterReadingRow.ReadTimeLocal"/>
/// is set one minute before it so the row falls inside the hour the
/// consumption occurred in. <c>reading</c> is the optional cumulative register.
/// </summary>
public sealed class My360UsageParser
{
    private readonly ILogger<My360UsageParser> _logger;

    public My360UsageParser(ILogger<My360UsageParser> logger) => _logger = logger;

    public IReadOnlyList<WaterReadingRow> Parse(string json)
    {
        var rows = new List<WaterReadingRow>();
        // An empty or whitespace payload returns an empty list rather than throwing. Invalid JSON
        // still throws from JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning("my360 returned an empty usage payload; nothing to parse.");
            return rows;
        }

        using var doc = JsonDocument.Parse(json);
        // A non-array root is raised as transient rather than parsed, so nothing from this payload
        // is returned.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new WaterPortalTransientException("my360 usage payload was not an array of meters.");

        int notReported = 0, malformed = 0;
        foreach (var meter in doc.RootElement.EnumerateArray())
        {
            foreach (var node in HourlyNodes(meter))
            {
                // The meter number is read from each hourly node, where the payload carries it.
                var meternumber = Str(node, "meternumber");
                if (string.IsNullOrWhiteSpace(meternumber))
                {
                    _logger.LogWarning("my360 usage entry without a meternumber; skipped.");
                    continue;
                }
                var datetime = Str(node, "datetime");
                var consumption = Str(node, "consumption");
                var reading = Str(node, "reading");
                // Only blank or absent values count as not reported. A consumption of "0" is kept
                // and yields a zero-gallon row.
                if (string.IsNullOrWhiteSpace(consumption) || string.IsNullOrWhiteSpace(datetime))
                {
                    // Hours without consumption or timestamp are not reported
                    // yet; they arrive in a later run.
                    notReported++;
                    continue;
                }
                // Invariant culture with NumberStyles.Any accepts thousands separators, so
                // "1,234.5" parses as 1234.5 gallons.
                if (!DateTime.TryParse(datetime, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var hourEnd)
                    || !decimal.TryParse(consumption, NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var gallons))
                {
                    malformed++;
                    continue;
                }
                // A missing or unparseable register leaves RegisterRead null. It never drops the
                // row.
                decimal? register = decimal.TryParse(reading, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var reg) ? reg : null;

                rows.Add(new WaterReadingRow
                {
                    ExternalMeterId = meternumber.Trim(),
                    // datetime marks the END of the hour consumption occurred
                    // in; one minute back keeps the row inside that hour.
                    ReadTimeLocal = hourEnd.AddMinutes(-1),
                    Gallons = gallons,
                    RegisterRead = register,
                });
            }
        }

        if (malformed > 0)
            _logger.LogWarning("my360: {Count} hourly row(s) could not be parsed and were skipped.", malformed);
        _logger.LogDebug("my360: parsed {Parsed} reading(s); {Pending} hour(s) not reported yet.",
            rows.Count, notReported);
        return rows;
    }

    /// <summary>Every hourly-consumption node under a meter, flattened across
    /// its monthlyconsumption[] → dailyconsumption[] levels.</summary>
    private static IEnumerable<JsonElement> HourlyNodes(
        JsonElement meter)
    {
        foreach (var month in Children(meter, "monthlyconsumption"))
        foreach (var day in Children(month, "dailyconsumption"))
        foreach (var hour in Children(day, "hourlyconsumption"))
            yield return hour;
    }

    /// <summary>
    /// A missing or non-array property yields no children, so an incomplete meter produces no rows
    /// instead of failing.
    /// </summary>
    private static IEnumerable<JsonElement> Children(
        JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var arr)
        && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12.50 stays "12.50". Null, boolean, object or
    /// array values read as absent.
    /// </summary>
    private static string? Str(JsonElement element, string property) =>
        element.TryGetProperty(property, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.ToString(),
                _ => null,
            }
            : null;
}
