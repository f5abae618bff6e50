/*
 * Runs two stored procedures over a fresh SQL connection per call, using the connection string
 * named 'MES'. GetIngestionWindowAsync reads StartDate and EndDate from the first row that the
 * window procedure returns. UpsertReadingsAsync copies the parsed rows into a DataTable, sends it
 * as a table-valued parameter, and reads result counts from the first returned row. Apart from the
 * connection string and logger, calls share no state and can run in any order.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using WaterIngestionService.Models;

namespace WaterIngestionService.Data;

/// <summary>
/// Executes the SWV.GetWaterIngestionWindow and SWV.UpsertWaterMeterReadings
/// stored procedures defined in the VALVITRA MES database.
/// Connection string is resolved from the configured connection string 'MES'.
/// </summary>
public sealed class WaterReadingRepository : IWaterReadingRepository
{
    /// <summary>
    /// SqlClient maps DataTable columns to this table type by position, so the column order in
    /// BuildReadingsTable must follow the type's column order.
    /// </summary>
    private const string TvpTypeName = "VALVITRA.WaterReadingTableType";
    private const string UpsertProc  = "SWV.UpsertWaterMeterReadings";
    private const string WindowProc  = "SWV.GetWaterIngestionWindow";
    private const string CallerUser  = "WaterIngestion";

    private readonly string _connectionString;
    private readonly ILogger<WaterReadingRepository> _logger;

    public WaterReadingRepository(IConfiguration configuration,
                                  ILogger<WaterReadingRepository> logger)
    {
        // A missing connection string fails when the repository is constructed, not on its first
        // query.
        _connectionString = configuration.GetConnectionString("MES")
            ?? throw new InvalidOperationException("Connection string 'MES' is not configured.");
        _logger = logger;
    }

    // -------------------------------------------------------------------------
    // Ingestion window
    // -------------------------------------------------------------------------

    public async Task<IngestionWindow> GetIngestionWindowAsync(
        string portalCode, CancellationToken ct)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new SqlCommand(WindowProc, conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.AddWithValue("@PortalCode", portalCode);
        cmd.Parameters.AddWithValue("@User",       CallerUser);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // Only the first row is read; any further rows are ignored.
        if (!await reader.ReadAsync(ct))
        {
            throw new InvalidOperationException(
                $"{WindowProc} returned no row.");
        }

        // A NULL in either column makes GetDateTime throw rather than return a default date.
        var startDate = reader.GetDateTime(reader.GetOrdinal("StartDate"));
        var endDate   = reader.GetDateTime(reader.GetOrdinal("EndDate"));

        return new IngestionWindow(startDate, endDate);
    }

    // -------------------------------------------------------------------------
    // Upsert readings
    // -------------------------------------------------------------------------

    public async Task<UpsertResult> UpsertReadingsAsync(
        string portalCode,
        IReadOnlyList<WaterReadingRow> rows,
        CancellationToken ct)
    {
        var table = BuildReadingsTable(rows);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new SqlCommand(UpsertProc, conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        var param = cmd.Parameters.AddWithValue("@Readings", table);
        // Structured plus TypeName makes the DataTable travel as a table-valued parameter.
        param.SqlDbType = SqlDbType.Structured;
        param.TypeName  = TvpTypeName;

        cmd.Parameters.AddWithValue("@PortalCode", portalCode);
        cmd.Parameters.AddWithValue("@User",       CallerUser);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // This fallback is returned when the procedure yields no row: it counts every row as
        // received and all else as zero, so 40 rows give (40, 0, 0, 0, 0).
        var result = new UpsertResult(rows.Count, 0, 0, 0, 0);

        if (await reader.ReadAsync(ct))
        {
            // Each count falls back on its own, so a row missing only "Registered" still keeps the
            // other values it reports.
            result = new UpsertResult(
                GetInt(reader, "Received",   rows.Count),
                GetInt(reader, "Inserted",   0),
                GetInt(reader, "Updated",    0),
                GetInt(reader, "Skipped",    0),
                GetInt(reader, "Registered", 0));
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static DataTable BuildReadingsTable(IReadOnlyList<WaterReadingRow> rows)
    {
        var table = new DataTable();
        table.Columns.Add("ExternalMeterId", typeof(string));
        table.Columns.Add("ReadTimeLocal",   typeof(DateTime));
        table.Columns.Add("Gallons",         typeof(decimal));
        table.Columns.Add("RegisterRead",    typeof(decimal));

        foreach (var r in rows)
        {
            table.Rows.Add(
                r.ExternalMeterId,
                r.ReadTimeLocal,
                r.Gallons,
                r.RegisterRead.HasValue ? (object)r.RegisterRead.Value : DBNull.Value);
        }

        return table;
    }

    private static int GetInt(SqlDataReader reader, string column, int fallback)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            // GetOrdinal throws IndexOutOfRangeException for an absent column, which is caught
            // below; a NULL value also yields the fallback. Convert.ToInt32 accepts other numeric
            // column types, but its overflow or format errors are not caught.
            return reader.IsDBNull(ordinal) ? fallback : Convert.ToInt32(reader.GetValue(ordinal));
        }
        catch (IndexOutOfRangeException)
        {
            return fallback;
        }
    }
}
