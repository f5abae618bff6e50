/*
 * Drives the worker with fake portal clients and a fake repository to check its retry rules.
 * Transient failures are retried up to MaxRetries, and each attempt reads the window again.
 * Authentication and configuration failures are tried only once. Empty fetches are skipped, and
 * good fetches are upserted under the client's portal code. RunOnePassAsync places a sentinel
 * portal after the one under test and stops the worker once the sentinel's fetch runs.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WaterIngestionService.Data;
using WaterIngestionService.Models;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

namespace WaterIngestionService.Tests;

public class WorkerTests
{
    /// <summary>
    /// This is a single shared instance so that Assert.Same can prove the worker passes the fetched
    /// object through to the repository unchanged.
    /// </summary>
    private static readonly WaterReadingRow Reading = new() { ExternalMeterId = "M1", ReadTimeLocal = new DateTime(2026, 12, 1), Gallons = 1 };

    [Fact]
    public async Task FailingFetch_IsRetriedUpToMaxRetries_ReadingTheWindowEachTime()
    {
        var repo = new FakeRepository();
        // Every call fails as transient, so the worker uses up all of its attempts.
        var client = new FakeClient("EYEONWATER", _ => throw new WaterPortalTransientException("portal down"));

        await RunOnePassAsync(client, repo, maxRetries: 3);

        // Three calls when maxRetries is 3 means MaxRetries counts total attempts, not extra
        // attempts after the first.
        Assert.Equal(3, client.Calls);
        // The window is read before every attempt, not once per pass.
        Assert.Equal(3, repo.WindowReads.Count(p => p == "EYEONWATER"));
        Assert.Empty(repo.Upserts);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CredentialOrConfigurationFailure_IsNotRetried(bool credentials)
    {
        // Both exception types must stop the portal's run after the first call, whichever one is
        // thrown.
        var client = new FakeClient("MY360", _ => throw (credentials
            ? new WaterPortalAuthException("rejected")
            : new WaterPortalNotConfiguredException("no username")));

        await RunOnePassAsync(client, new FakeRepository(), maxRetries: 3);

        Assert.Equal(1, client.Calls);
    }

    [Fact]
    public async Task EmptyFetch_IsNotStored()
    {
        var repo = new FakeRepository();

        // An empty list is a successful fetch, but it must not lead to an upsert.
        await RunOnePassAsync(new FakeClient("MY360", _ => []), repo, maxRetries: 3);

        Assert.Empty(repo.Upserts);
    }

    [Fact]
    public async Task GoodFetch_IsUpsertedUnderTheClientsPortalCode()
    {
        var repo = new FakeRepository();

        await RunOnePassAsync(new FakeClient("EYEONWATER", _ => [Reading]), repo, maxRetries: 3);

        // Assert.Single fails if the worker upserted more than once or stored the sentinel's empty
        // result.
        var (portal, rows) = Assert.Single(repo.Upserts);
        Assert.Equal("EYEONWATER", portal);
        Assert.Same(Reading, Assert.Single(rows));
    }

    /// <summary>
    /// Runs the worker until its first pass is over: a second portal behind the one under test
    /// is only reached once the first one's run, retries included, has ended.
    /// </summary>
    private static async Task RunOnePassAsync(IWaterPortalClient client, FakeRepository repo, int maxRetries)
    {
        // Completed by the sentinel's fetch, which lets the test know the pass has moved beyond
        // the client under test.
        var passDone = new TaskCompletionSource();
        // The sentinel returns no rows, so it adds nothing to Upserts. Any upsert the tests see
        // therefore comes from the client under test.
        var last = new FakeClient("LAST", _ => { passDone.TrySetResult(); return []; });
        var worker = new Worker(
            NullLogger<Worker>.Instance,
            [new WaterPortalSchedule(client, TimeSpan.FromMinutes(1)), new WaterPortalSchedule(last, TimeSpan.FromMinutes(1))],
            repo,
            Microsoft.Extensions.Options.Options.Create(new WaterIngestionOptions { MaxRetries = maxRetries, RetryDelaySeconds = 1 }));

        await worker.StartAsync(CancellationToken.None);
        // The timeout makes a stalled worker fail the test with a TimeoutException instead of
        // hanging it.
        await passDone.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await worker.StopAsync(CancellationToken.None);
    }

    private sealed class FakeClient(string portalCode, Func<IngestionWindow, IReadOnlyList<WaterReadingRow>> fetch) : IWaterPortalClient
    {
        public int Calls;
        public string PortalCode => portalCode;

        public Task<IReadOnlyList<WaterReadingRow>> FetchAsync(IngestionWindow window, CancellationToken ct)
        {
            Calls++;
            // If fetch throws, the exception leaves FetchAsync directly rather than coming back as
            // a faulted task, so the worker has to handle a throw from the call itself.
            return Task.FromResult(fetch(window));
        }
    }

    private sealed class FakeRepository : IWaterReadingRepository
    {
        public readonly List<string> WindowReads = [];
        public readonly List<(string Portal, IReadOnlyList<WaterReadingRow> Rows)> Upserts = [];

        public Task<IngestionWindow> GetIngestionWindowAsync(string portalCode, CancellationToken ct)
        {
            WindowReads.Add(portalCode);
            // Every portal gets the same fixed one-day window, whatever code is passed.
            return Task.FromResult(new IngestionWindow(new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));
        }

        public Task<UpsertResult> UpsertReadingsAsync(string portalCode, IReadOnlyList<WaterReadingRow> rows, CancellationToken ct)
        {
            Upserts.Add((portalCode, rows));
            // Reports every row as both received and inserted, which mirrors a first-time store.
            return Task.FromResult(new UpsertResult(rows.Count, rows.Count, 0, 0, 0));
        }
    }
}
