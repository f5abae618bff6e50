using WaterIngestionService.Models;

namespace WaterIngestionService.Data;

/// <summary>
/// Reads a portal's fetch window and upserts its parsed rows; both calls are keyed by the same
/// portal code.
/// </summary>
public interface IWaterReadingRepository
{
    /// <summary>
    /// Calls SWV.GetWaterIngestionWindow to compute the portal's fetch window.
    /// </summary>
    Task<IngestionWindow> GetIngestionWindowAsync(string portalCode, CancellationToken ct);

    /// <summary>
    /// Calls SWV.UpsertWaterMeterReadings with the supplied rows.
    /// Returns counts of received/inserted/updated/skipped/registered rows.
    /// </summary>
    Task<UpsertResult> UpsertReadingsAsync(
        string portalCode,
        IReadOnlyList<WaterReadingRow> rows,
        CancellationToken ct);
}
