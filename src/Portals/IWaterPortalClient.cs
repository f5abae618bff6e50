using WaterIngestionService.Data;
using WaterIngestionService.Models;

namespace WaterIngestionService.Portals;

/// <summary>
/// A water-utility meter/reading portal the service can ingest. Every portal produces the
/// same normalized rows, so one ingestion loop serves all of them.
/// </summary>
public interface IWaterPortalClient
{
    /// <summary>
    /// Stable portal code (for example "eyeonwater" or "my360"), used as the portal&apos;s key
    /// by the ingestion loop and the repository.
    /// </summary>
    string PortalCode { get; }

    /// <summary>
    /// Fetches and normalizes the portal&apos;s readings, limited to the supplied window.
    /// </summary>
    Task<IReadOnlyList<WaterReadingRow>> FetchAsync(IngestionWindow window, CancellationToken ct);
}

/// <summary>A portal client paired with its own poll cadence.</summary>
/// <param name="Client">The portal client.</param>
/// <param name="Interval">How often this portal should be polled.</param>
public sealed record WaterPortalSchedule(IWaterPortalClient Client, TimeSpan Interval);
