using WaterIngestionService.Data;
using WaterIngestionService.Models;

namespace WaterIngestionService.Portals;

/// <summary>
/// Fetches raw CSV content and converts it to normalized reading rows.
/// One implementation per portal, identified by <see cref="PortalCode"/>.
/// </summary>
public interface IWaterPortalClient
{
    /// <summary>Code identifying the portal.</summary>
    string PortalCode { get; }

    /// <summary>
    /// Downloads the portal's raw data using the supplied ingestion window
    /// and parses it into a list of <see cref="WaterReadingRow"/>.
    /// </summary>
    Task<IReadOnlyList<WaterReadingRow>> FetchAsync(
        IngestionWindow window, CancellationToken ct);
}
