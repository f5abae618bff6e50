/*
 * Fetches water readings for a date window from the EyeOnWater portal by driving its range-export
 * job over one cookie-holding HttpClient, then hands the downloaded CSV to WaterReadingCsvParser.
 * FetchAsync runs a fixed sequence: ensure a session exists, start the export to get a task id,
 * poll the status endpoint until it reports done, then download the CSV whose path the final
 * status carries. Session state is the cookie container plus _lastSignInUtc, which each sign-in
 * writes and which an authenticated GET resets on a 401. _authGate lets only one sign-in run at a
 * time. Failures map to the portal exception types defined at the end of the file, so callers can
 * tell bad credentials, rate limits, failed exports and missing settings apart.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using WaterIngestionService.Csv;
using WaterIngestionService.Data;
using WaterIngestionService.Models;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

namespace WaterIngestionService.EyeOnWater;

/// <summary>
/// EyeOnWater's Range Export as a <see cref="IWaterPortalClient"/>:
///
/// <list type="number">
///   <item>POST the sign-in path (username + password, form-encoded); the
///         session lives in a cookie.</item>
///   <item>GET the export-initiate path with the export query → JSON
///         <c>{task_id}</c>.</item>
///   <item>GET the export-status path + task id (JSON <c>{state}</c>) until
///         <c>state</c> is "done"; <c>result</c> is a sub-JSON string
///         <c>{"url": "/download/&lt;file&gt;.csv"}</c>.</item>
///   <item>GET the url → the export CSV.</item>
///   <item>On a 401: sign in again and re-request once.</item>
/// </list>
/// </summary>
public sealed class EyeOnWaterClient : IWaterPortalClient, IDisposable
{
    public string PortalCode => "EYEONWATER";

    private readonly EyeOnWaterOptions _opt;
    private readonly WaterReadingCsvParser _parser;
    private readonly ILogger<EyeOnWaterClient> _logger;
    private readonly HttpClient _http;

    // One sign-in at a time; re-auth-on-401 may race with the next call.
    private readonly SemaphoreSlim _authGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first EnsureAuthenticatedAsync call sign in, and GetWithReauthAsync
    /// writes it back to force a fresh sign-in.
    /// </summary>
    private DateTime _lastSignInUtc = DateTime.MinValue;

    public EyeOnWaterClient(
        IOptions<EyeOnWaterOptions> options, WaterReadingCsvParser parser,
        ILogger<EyeOnWaterClient> logger)
    {
        _opt = options.Value;
        _parser = parser;
        _logger = logger;

        // CookieContainer carries the session; redirects are followed.
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AllowAutoRedirect = true,
        };
        // BaseAddress gets exactly one trailing slash and every request path has its leading slash
        // trimmed, so paths resolve beneath any path in BaseUrl rather than at the host root.
        // Timeout applies to each request on its own, not to the whole poll loop.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(_opt.BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(_opt.HttpTimeoutSeconds),
        };
    }

    // ------------------------------------------------------------------
    // IWaterPortalClient
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<WaterReadingRow>> FetchAsync(
        IngestionWindow window, CancellationToken ct)
    {
        var csv = await DownloadRangeExportCsvAsync(
            window.StartLocal, window.EndLocal, ct);
        return _parser.Parse(csv);
    }

    // ------------------------------------------------------------------
    // The full range_export flow
    // ------------------------------------------------------------------

    private async Task<string> DownloadRangeExportCsvAsync(
        DateTime startLocal, DateTime endLocal, CancellationToken ct)
    {
        // The export calls need the session cookie, and GetWithReauthAsync only recovers after a
        // 401, so signing in first avoids a wasted rejected request when no session exists yet.
        await EnsureAuthenticatedAsync(ct);

        var taskId = await InitiateExportAsync(startLocal, endLocal, ct);
        var downloadPath = await PollUntilReadyAsync(taskId, ct);
        return await DownloadCsvAsync(downloadPath, ct);
    }

    private async Task EnsureAuthenticatedAsync(CancellationToken ct)
    {
        // A sign-in is reused for SessionMinutes before signing in again.
        if (DateTime.UtcNow - _lastSignInUtc < TimeSpan.FromMinutes(_opt.SessionMinutes)) return;

        await _authGate.WaitAsync(ct);
        try
        {
            // Re-check: another caller may have signed in while we waited.
            if (DateTime.UtcNow - _lastSignInUtc < TimeSpan.FromMinutes(_opt.SessionMinutes)) return;
            await SignInAsync(ct);
        }
        finally { _authGate.Release(); }
    }

    /// <summary>POST to the sign-in path (form-encoded).</summary>
    private async Task SignInAsync(CancellationToken ct)
    {
        // Checked before any request, so missing credentials surface as the not-configured
        // exception rather than as an HTTP error.
        if (string.IsNullOrWhiteSpace(_opt.Username) || string.IsNullOrWhiteSpace(_opt.Password))
            throw new EyeOnWaterNotConfiguredException(
                "EyeOnWater Username/Password are not configured (EyeOnWater:Username and the " +
                "EYEONWATER_PASSWORD variable on the server, user-secrets locally).");

        _logger.LogDebug("Signing in to EyeOnWater at {BaseUrl}.", _opt.BaseUrl);

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = _opt.Username,
            ["password"] = _opt.Password,
        });
        using var resp = await _http.PostAsync(_opt.SignInPath.TrimStart('/'), content, ct);
        // 400 and 403 get their own exceptions; any other non-success status falls through to
        // EnsureSuccessStatusCode and raises HttpRequestException.
        switch (resp.StatusCode)
        {
            case HttpStatusCode.BadRequest:
                throw new EyeOnWaterAuthException("EyeOnWater rejected the credentials (HTTP 400).");
            case HttpStatusCode.Forbidden:
                throw new EyeOnWaterRateLimitException("EyeOnWater rate limit hit during sign-in (HTTP 403).");
        }
        resp.EnsureSuccessStatusCode();
        // Written only after a successful response, so a failed sign-in leaves the session counted
        // as expired and the next call tries again.
        _lastSignInUtc = DateTime.UtcNow;
        _logger.LogDebug("EyeOnWater session established.");
    }

    /// <summary>One authenticated GET; on 401 re-signs in and retries once.</summary>
    private async Task<HttpResponseMessage> GetWithReauthAsync(string url, CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive with the body still unread, so callers
        // must dispose the returned response, which all three do with using.
        var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Session died server-side. Re-auth once and retry; a second 401
            // surfaces as-is.
            resp.Dispose();
            // MinValue makes both freshness checks in EnsureAuthenticatedAsync fail, so it signs
            // in even if the last sign-in was recent.
            _lastSignInUtc = DateTime.MinValue;
            await EnsureAuthenticatedAsync(ct);
            resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        // Checked on the response actually returned, after any retry; other non-success statuses,
        // including a second 401, are left to the caller's EnsureSuccessStatusCode.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            resp.Dispose();
            throw new EyeOnWaterRateLimitException("EyeOnWater rate limit hit (HTTP 403).");
        }
        return resp;
    }

    /// <summary>GET the export-initiate path → task id.</summary>
    private async Task<string> InitiateExportAsync(
        DateTime startLocal, DateTime endLocal, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_opt.MeterUuid))
            throw new EyeOnWaterNotConfiguredException(
                "EyeOnWater MeterUuid (the portal meter UUID that anchors the export) is not configured.");

        // Dates go out as zero-padded month/day/year in the invariant culture whatever the host's
        // locale, and the time of day in the window is dropped.
        var query = new Dictionary<string, string>
        {
            ["export_unit"] = _opt.Unit,
            ["site"] = _opt.Site,
            ["export_resolution"] = _opt.Resolution,
            ["start-date"] = startLocal.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            ["end-date"] = endLocal.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            ["meter_uuid"] = _opt.MeterUuid,
            ["row-format"] = _opt.RowFormat,
            ["export_all"] = _opt.ExportAll ? "true" : "false",
        };

        // BuildQuery escapes every key and value, so the slashes in the dates are sent as %2F.
        var initUrl = _opt.ExportInitiatePath.TrimStart('/') + "?" + BuildQuery(query);
        using var resp = await GetWithReauthAsync(initUrl, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // A missing task_id gives null and the error below with the raw JSON; a task_id that is
        // present but not a JSON string makes GetString throw InvalidOperationException instead.
        var taskId = doc.RootElement.TryGetProperty("task_id", out var id) ? id.GetString() : null;
        if (string.IsNullOrWhiteSpace(taskId))
            throw new InvalidOperationException($"export_initiate did not return a task_id: {json}");

        _logger.LogDebug("Export initiated ({TaskId}) for {Start:MM/dd/yyyy}..{End:MM/dd/yyyy}.",
            taskId, startLocal, endLocal);
        return taskId;
    }

    /// <summary>Polls status until done; returns the download path.</summary>
    private async Task<string> PollUntilReadyAsync(string taskId, CancellationToken ct)
    {
        // The task id is appended with no separator, so ExportStatusPath must already end with
        // whatever the server expects before the id.
        var statusUrl = _opt.ExportStatusPath.TrimStart('/') + taskId;
        // Example: with ExportPollMaxAttempts 10 and ExportPollSeconds 5, a job that never
        // finishes gets ten status requests, each followed by a 5-second wait (the last one
        // included), then a TimeoutException. With 0 or fewer attempts it throws at once without a
        // request.
        for (int attempt = 1; attempt <= _opt.ExportPollMaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            using var resp = await GetWithReauthAsync(statusUrl, ct);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var state = doc.RootElement.TryGetProperty("state", out var s) ? s.GetString() : null;
            _logger.LogDebug("Export poll {Attempt}/{Max}: state={State}.",
                attempt, _opt.ExportPollMaxAttempts, state ?? "(none)");

            // Comparisons ignore case; any other state, or none, counts as still running and leads
            // to the delay.
            if (string.Equals(state, "done", StringComparison.OrdinalIgnoreCase))
                return ExtractDownloadPath(doc);
            if (string.Equals(state, "error", StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "exception", StringComparison.OrdinalIgnoreCase))
                throw new EyeOnWaterExportFailedException(
                    $"EyeOnWater dropped the export (state={state}): {json}");

            await Task.Delay(TimeSpan.FromSeconds(_opt.ExportPollSeconds), ct);
        }
        throw new TimeoutException(
            $"EyeOnWater export not ready after {_opt.ExportPollMaxAttempts} polls.");
    }

    /// <summary>Status 'done' carries result as a JSON *string* ({"url": "/download/x.csv"}).</summary>
    private static string ExtractDownloadPath(JsonDocument statusDoc)
    {
        // result must be a JSON string holding a second JSON document, so it is parsed again; a
        // result that is an object rather than a string makes GetString throw
        // InvalidOperationException.
        var resultJson = statusDoc.RootElement.TryGetProperty("result", out var r) ? r.GetString() : null;
        if (string.IsNullOrWhiteSpace(resultJson))
            throw new InvalidOperationException("export status is 'done' but carries no result payload.");

        using var resultDoc = JsonDocument.Parse(resultJson);
        var url = resultDoc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("export result has no download url.");
        return url;
    }

    private async Task<string> DownloadCsvAsync(string downloadPath, CancellationToken ct)
    {
        // downloadPath is app-relative ("/download/x.csv"); _http.BaseAddress
        // resolves it against the host.
        using var resp = await GetWithReauthAsync(downloadPath.TrimStart('/'), ct);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        _logger.LogDebug("Downloaded export CSV ({Bytes} bytes).", body.Length);
        return body;
    }

    // ------------------------------------------------------------------

    private static string BuildQuery(IDictionary<string, string> query) =>
        string.Join("&", query.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it created, along with its cookie
    /// session; the client cannot be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _authGate.Dispose();
    }
}

/// <summary>Credentials rejected (HTTP 400 on sign-in). Not retryable: config problem.</summary>
public sealed class EyeOnWaterAuthException : WaterPortalAuthException
{
    /// <summary>
    /// Thrown only by SignInAsync, for an HTTP 400.
    /// </summary>
    public EyeOnWaterAuthException(string message) : base(message) { }
}

/// <summary>HTTP 403 from EyeOnWater (too many requests).</summary>
public sealed class EyeOnWaterRateLimitException : WaterPortalRateLimitException
{
    /// <summary>
    /// Thrown for a 403 from sign-in or from any GET made through GetWithReauthAsync.
    /// </summary>
    public EyeOnWaterRateLimitException(string message) : base(message) { }
}

/// <summary>Export job self-reported failure. Transient — the next cycle re-initiates.</summary>
public sealed class EyeOnWaterExportFailedException : WaterPortalTransientException
{
    /// <summary>
    /// Thrown by PollUntilReadyAsync when the state is error or exception; the message carries the
    /// raw status JSON.
    /// </summary>
    public EyeOnWaterExportFailedException(string message) : base(message) { }
}

/// <summary>Required settings empty. Permanent until config changes.</summary>
public sealed class EyeOnWaterNotConfiguredException : WaterPortalNotConfiguredException
{
    /// <summary>
    /// Thrown when Username, Password or MeterUuid is empty or whitespace.
    /// </summary>
    public EyeOnWaterNotConfiguredException(string message) : base(message) { }
}
