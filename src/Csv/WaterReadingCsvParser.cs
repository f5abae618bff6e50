using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Options;
using WaterIngestionService.Models;
using WaterIngestionService.Options;

namespace WaterIngestionService.Csv;

/// <summary>
/// Parses a water meter CSV payload into <see cref="WaterReadingRow"/> items.
///
/// The parser is header-driven: the meter id, timestamp, gallons and register read
/// columns are matched by the header names configured in <see cref="CsvColumnOptions"/>,
/// and every other column is ignored. A row without a meter id, a parseable timestamp
/// or a parseable gallons value is skipped rather than aborting the whole payload;
/// the register read is optional.
/// </summary>
public sealed class WaterReadingCsvParser
{
    private readonly CsvColumnOptions _cols;
    private readonly ILogger<WaterReadingCsvParser> _logger;

    public WaterReadingCsvParser(
        IOptions<CsvColumnOptions> cols,
        ILogger<WaterReadingCsvParser> logger)
    {
        _cols = cols.Value;
        _logger = logger;
    }

    /// <param name="csvContent">
    /// CSV text. Expected to have a header row; fields are matched by header name.
    /// </param>
    public IReadOnlyList<WaterReadingRow> Parse(string csvContent)
    {
        var rows = new List<WaterReadingRow>();

        if (string.IsNullOrWhiteSpace(csvContent))
        {
            _logger.LogWarning("Empty CSV content received; nothing to parse.");
            return rows;
        }

        var readerConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            // No mapping declared — header names are taken from CsvColumnOptions
            // and fields are read by name via GetField(header).
            HeaderValidated = null,
            MissingFieldFound = null,
            TrimOptions = TrimOptions.Trim
        };

        using var stringReader = new StringReader(csvContent);
        using var csv = new CsvReader(stringReader, readerConfig);

        // Advance to the first record; ReadHeader captures the column names.
        if (!csv.Read() || !csv.ReadHeader())
        {
            _logger.LogWarning("CSV has no header row; nothing to parse.");
            return rows;
        }

        var skipped = 0;
        // Counts records, not physical lines, so a quoted field spanning lines makes later numbers
        // lower than the file's line.
        var line = 1; // header consumed; data starts at line 2

        while (csv.Read())
        {
            line++;

            if (TryParseRow(csv, out var row))
            {
                rows.Add(row!);
            }
            else
            {
                skipped++;
                // Only the first five skips are logged one by one to bound log volume; the total
                // appears in the summary.
                if (skipped <= 5)
                {
                    _logger.LogDebug("Skipped unparseable CSV row at line {Line}.", line);
                }
            }
        }

        _logger.LogDebug("Parsed {Parsed} reading(s), skipped {Skipped} row(s).",
            rows.Count, skipped);

        return rows;
    }

    private bool TryParseRow(CsvReader csv, out WaterReadingRow? row)
    {
        row = null;

        // Resolve the fields by configured header name.
        var meterValue = csv.GetField(_cols.MeterId);
        var timestampValue = csv.GetField(_cols.Timestamp);
        var flowValue = csv.GetField(_cols.Flow);
        var readValue = csv.GetField(_cols.Read);

        if (string.IsNullOrWhiteSpace(meterValue) || string.IsNullOrWhiteSpace(timestampValue))
        {
            return false;
        }

        if (!TryParseTimestamp(timestampValue, out var ts))
        {
            return false;
        }

        // NumberStyles.Any accepts thousands separators, currency symbols, parentheses and
        // exponents. With the invariant culture, "1,234.5" parses as 1234.5 and "(12)" as -12.
        if (!decimal.TryParse(flowValue, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var flow))
        {
            return false;
        }

        decimal? register = null;
        // An unparseable or absent register read leaves it null and still keeps the row.
        if (decimal.TryParse(readValue, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var reg))
        {
            register = reg;
        }

        row = new WaterReadingRow
        {
            ExternalMeterId = meterValue.Trim(),
            ReadTimeLocal   = ts,
            Gallons         = flow,
            RegisterRead    = register
        };

        return true;
    }

    private bool TryParseTimestamp(string value, out DateTime result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_cols.TimestampFormat))
        {
            // When a format is configured, a timestamp must match it exactly; there is no fallback
            // to general parsing.
            return DateTime.TryParseExact(value, _cols.TimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        // Without a format, invariant rules apply, so an ambiguous date like 03/04 is read month
        // first.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out result);
    }
}
