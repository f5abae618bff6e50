using WaterIngestionService.Models;

namespace WaterIngestionService.Data;

/// <summary>Outcome counts of one upsert batch.</summary>
public readonly record struct UpsertResult(
    int Received, int Inserted, int Updated, int Skipped, int Registered);

/// <summary>
/// The fetch window for one ingestion run, as portal-local dates.
/// </summary>
public readonly record struct IngestionWindow(DateTime StartLocal, DateTime EndLocal);
