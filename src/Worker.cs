using Microsoft.Extensions.Options;
using WaterIngestionService.Data;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

namespace WaterIngestionService;

/// <summary>
/// Background ingestion loop. For each configured portal (Eye On Water, My 360) it fetches
/// that portal&apos;s readings for the repository&apos;s ingestion window and upserts them
/// through the repository. The loop wakes on every tick and runs each portal whose own
/// cadence has come due; failed runs are retried up to the configured number of attempts.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IReadOnlyList<WaterPortalSchedule> _portals;
    private readonly IWaterReadingRepository _repository;
    private readonly WaterIngestionOptions _opt;

    public Worker(
        ILogger<Worker> logger,
        IEnumerable<WaterPortalSchedule> portals,
        IWaterReadingRepository repository,
        IOptions<WaterIngestionOptions> options)
    {
        _logger = logger;
        // The list is materialized once, so the set and order of portals stay fixed for the
        // service lifetime.
        _portals = portals.ToList();
        _repository = repository;
        _opt = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If no schedule is registered, the worker ends immediately and nothing is ever polled.
        if (_portals.Count == 0)
        {
            _logger.LogError("No water portals are configured; the ingestion loop has nothing to do.");
            return;
        }

        _logger.LogInformation(
            "Water ingestion service started for {Count} portal(s): {Portals}.",
            _portals.Count,
            string.Join(", ", _portals.Select(p => $"{p.Client.PortalCode} every {p.Interval.TotalMinutes:0} min")));

        // Each portal starts due immediately on startup, then runs on its own cadence.
        var dueUtc = _portals.ToDictionary(p => p.Client.PortalCode, _ => DateTime.UtcNow);

        // The loop tick is clamped to between 5 and 300 seconds; that keeps the stop responsive.
        var tick = TimeSpan.FromSeconds(Math.Clamp(_opt.TickSeconds, 5, 300));

        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var portal in _portals)
            {
                if (stoppingToken.IsCancellationRequested) break;
                // Due times are keyed by PortalCode. Duplicate codes make the ToDictionary call
                // above throw before the loop starts.
                if (DateTime.UtcNow < dueUtc[portal.Client.PortalCode]) continue;

                try
                {
                    // Portals run one after another. A failing portal can hold up the next one:
                    // with 8 attempts and a 15 s delay, that is 105 s of waiting alone.
                    await RunPortalWithRetriesAsync(portal.Client, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation from stoppingToken ends the pass. Any other
                    // OperationCanceledException falls through to the generic handler and is
                    // logged.
                    break;
                }
                catch (Exception ex) when (ex is WaterPortalAuthException or WaterPortalNotConfiguredException)
                {
                    // Retrying cannot fix a credential or configuration problem; surface it once.
                    _logger.LogError(ex, "Ingestion run failed for portal {Portal}; not retried (credentials or configuration).", portal.Client.PortalCode);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ingestion run failed for portal {Portal} after {Retries} attempt(s).", portal.Client.PortalCode, _opt.MaxRetries);
                }

                // Schedule this portal's next run relative to now (success or failure) so a
                // persistent outage does not replay the backlog in a tight loop.
                dueUtc[portal.Client.PortalCode] = DateTime.UtcNow.Add(portal.Interval);
            }

            // The delay comes after the whole pass. A due time that falls between ticks can
            // therefore run up to one tick late, and run time adds drift because the next due time
            // is set after the run ends.
            await SafeDelayAsync(tick, stoppingToken);
        }

        _logger.LogInformation("Water ingestion service stopped.");
    }

    private async Task RunPortalWithRetriesAsync(IWaterPortalClient client, CancellationToken ct)
    {
        // The repository supplies the fetch window for this portal on every attempt.
        var attempts = Math.Max(1, _opt.MaxRetries);
        // The loop leaves only by return or throw. On the last attempt the retry filter is false,
        // so the exception propagates to ExecuteAsync.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The window is re-read on every attempt, so a retry sees the repository's current
                // state.
                var window = await _repository.GetIngestionWindowAsync(client.PortalCode, ct);
                var rows = await client.FetchAsync(window, ct);
                // An empty fetch counts as done and is not retried. The portal then waits a full
                // interval.
                if (rows.Count == 0)
                {
                    _logger.LogWarning(
                        "Portal {Portal} produced no parseable readings for {Start:d}..{End:d}.",
                        client.PortalCode, window.StartLocal, window.EndLocal);
                    return;
                }

                var result = await _repository.UpsertReadingsAsync(client.PortalCode, rows, ct);
                // Information is used only when something changed, so quiet runs stay at Debug.
                var level = result.Inserted > 0 || result.Updated > 0 || result.Registered > 0 ? LogLevel.Information : LogLevel.Debug;
                _logger.Log(
                    level,
                    "Portal {Portal} run completed: stored {Inserted} new reading(s), updated {Updated}, registered {Registered} new meter(s), received {Received}, skipped {Skipped} inactive.",
                    client.PortalCode, result.Inserted, result.Updated, result.Registered, result.Received, result.Skipped);
                return;
            }
            catch (WaterPortalAuthException)
            {
                throw; // bad credentials: retrying will not help
            }
            catch (WaterPortalNotConfiguredException)
            {
                throw; // missing configuration will not heal between attempts
            }
            catch (Exception ex) when (attempt < attempts)
            {
                _logger.LogWarning(ex, "Portal {Portal} attempt {Attempt}/{Max} failed ({Reason}); retrying in {Delay}s.", client.PortalCode, attempt, attempts, ex.Message, _opt.RetryDelaySeconds);
                // Cancelling during this delay throws into ExecuteAsync, where the stop filter
                // ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _opt.RetryDelaySeconds)), ct);
            }
        }
    }

    /// <summary>
    /// Cancellation is swallowed here so the while condition ends the loop and the stop message is
    /// still logged.
    /// </summary>
    private static async Task SafeDelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct); }
        catch (OperationCanceledException) { /* shutting down */ }
    }
}
