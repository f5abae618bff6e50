/*
 * Checks the two parsers that turn portal exports into reading rows: the CSV parser, which finds
 * columns by the header names set in CsvColumnOptions and can take an exact timestamp format, and
 * the My 360 parser, which flattens JSON nested by month, day and hour. Each test feeds a literal
 * export and compares the rows' meter id, local time, gallons and register read as tuples.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WaterIngestionService.Csv;
using WaterIngestionService.My360;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

namespace WaterIngestionService.Tests;

public class WaterReadingCsvParserTests
{
    private static WaterReadingCsvParser Parser(CsvColumnOptions cols) =>
        new(Microsoft.Extensions.Options.Options.Create(cols), NullLogger<WaterReadingCsvParser>.Instance);

    [Fact]
    public void Parse_ReadsConfiguredHeaders_SkipsBadRows_AndLeavesMissingRegisterNull()
    {
        // Of the five data rows, the second has no meter id, the third an unreadable time and the
        // fourth a non-numeric flow, so only the first and last are expected to survive; the Unit
        // column is named by no option and must not get in the way.
        var csv = """
            Unit,Flow Gal,Meter,Register,When
            gal,12.5,M1,1000.5,2026-12-01 10:00
            gal,1,,1001,2026-12-01 11:00
            gal,1,M1,1001,not a time
            gal,lots,M1,1001,2026-12-01 12:00
            gal,0,M2,,2026-12-01 13:00
            """;
        var rows = Parser(new CsvColumnOptions { MeterId = "Meter", Timestamp = "When", Read = "Register", Flow = "Flow Gal" }).Parse(csv);

        Assert.Equal(2, rows.Count);
        Assert.Equal(("M1", new DateTime(2026, 12, 1, 10, 0, 0), 12.5m, (decimal?)1000.5m),
            (rows[0].ExternalMeterId, rows[0].ReadTimeLocal, rows[0].Gallons, rows[0].RegisterRead));
        // The last row's empty Register cell is expected to give a null register, while its flow
        // of 0 stays a valid zero reading.
        Assert.Equal(("M2", 0m, (decimal?)null), (rows[1].ExternalMeterId, rows[1].Gallons, rows[1].RegisterRead));
    }

    [Fact]
    public void Parse_WithTimestampFormat_KeepsOnlyExactMatches()
    {
        // Only TimestampFormat is set, so the test relies on the default column names matching
        // this header.
        var csv = "Meter_ID,Read_Time,Read,Flow\nM1,01.12.2026 10:00,5,1\nM1,2026-12-01 11:00,6,1\n";
        var rows = Parser(new CsvColumnOptions { TimestampFormat = "dd.MM.yyyy HH:mm" }).Parse(csv);

        // The second row's time would parse without a format, as the first test shows, but it is
        // expected to be dropped because it does not match the given format exactly.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), Assert.Single(rows).ReadTimeLocal);
    }
}

public class My360UsageParserTests
{
    private static readonly My360UsageParser Parser = new(NullLogger<My360UsageParser>.Instance);

    [Fact]
    public void Parse_FlattensNestedHours_OneMinuteBeforeHourEnd_SkippingUnreportedHours()
    {
        // The first hour ends at 01:00 and is expected at 00:59; the second has empty consumption
        // and reading and counts as unreported; the third ends at midnight on 2 December, so it
        // lands at 23:59 on 1 December, with no reading and so a null register.
        var json = """
            [{ "monthlyconsumption": [{ "dailyconsumption": [
                { "hourlyconsumption": [
                    { "meternumber": "W-7", "consumption": "3.5", "reading": 101.5, "datetime": "2026-12-01T01:00:00" },
                    { "meternumber": "W-7", "consumption": "", "reading": "", "datetime": "2026-12-01T02:00:00" } ] },
                { "hourlyconsumption": [
                    { "meternumber": "W-7", "consumption": 0, "datetime": "2026-12-02T00:00:00" } ] } ] }] }]
            """;
        var rows = Parser.Parse(json);

        Assert.Equal(2, rows.Count);
        Assert.Equal(("W-7", new DateTime(2026, 12, 1, 0, 59, 0), 3.5m, (decimal?)101.5m),
            (rows[0].ExternalMeterId, rows[0].ReadTimeLocal, rows[0].Gallons, rows[0].RegisterRead));
        Assert.Equal((new DateTime(2026, 12, 1, 23, 59, 0), 0m, (decimal?)null),
            (rows[1].ReadTimeLocal, rows[1].Gallons, rows[1].RegisterRead));
    }

    [Fact]
    public void Parse_RootNotAnArray_IsTransient() =>
        Assert.Throws<WaterPortalTransientException>(() => Parser.Parse("""{ "error": "busy" }"""));
}
