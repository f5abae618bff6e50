// Part of the water-portals stand-in: Eye On Water's sign-in, range export and download.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WaterPortals;

public static class EyeOnWaterRoutes
{
    private const string SessionCookie = "eow_session";

    private sealed class Export(string csv)
    {
        public string Csv { get; } = csv;
        public int Polls;
    }

    public static void Map(WebApplication app, PortalData data)
    {
        var account = data.EyeOnWater;
        var sessions = new ConcurrentDictionary<string, DateTime>();
        var exports = new ConcurrentDictionary<string, Export>();

        bool SignedIn(HttpContext http) =>
            http.Request.Cookies.TryGetValue(SessionCookie, out var id)
            && sessions.TryGetValue(id, out var expiresUtc) && expiresUtc > DateTime.UtcNow;

        app.MapPost("/account/signin", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            if (form["username"] != account.Username || form["password"] != account.Password)
                return Results.BadRequest("Invalid username or password.");

            var id = PortalData.NewId();
            sessions[id] = DateTime.UtcNow.AddSeconds(account.SessionSeconds);
            http.Response.Cookies.Append(SessionCookie, id);
            Console.WriteLine($"Eye On Water: {account.Username} signed in");
            return Results.Ok();
        });

        app.MapGet("/reports/export_initiate", (HttpContext http) =>
        {
            if (!SignedIn(http)) return Results.Unauthorized();
            var query = http.Request.Query;
            var anchor = account.Meters.FirstOrDefault(m => m.Uuid == query["meter_uuid"]);
            if (anchor is null) return Results.BadRequest("meter_uuid names no meter of this account.");
            if (!TryDate(query["start-date"], out var from) || !TryDate(query["end-date"], out var to))
                return Results.BadRequest("start-date and end-date must be MM/dd/yyyy.");

            var csv = new StringBuilder("Meter_ID,Read_Time,Read,Flow\n");
            foreach (var meter in query["export_all"] == "true" ? account.Meters : [anchor])
            foreach (var hour in data.Hours(meter.MeterId, from, to))
                csv.Append(CultureInfo.InvariantCulture, $"{meter.MeterId},{hour.Start:yyyy-MM-dd HH:mm:ss},{hour.Register},{hour.Gallons}\n");

            var taskId = PortalData.NewId();
            exports[taskId] = new Export(csv.ToString());
            return Results.Json(new { task_id = taskId });
        });

        // The first poll of an export finds it pending, later ones done.
        app.MapGet("/reports/export_check_status/{taskId}", (string taskId, HttpContext http) =>
        {
            if (!SignedIn(http)) return Results.Unauthorized();
            if (!exports.TryGetValue(taskId, out var export)) return Results.Json(new { state = "error" });
            return Interlocked.Increment(ref export.Polls) == 1
                ? Results.Json(new { state = "pending" })
                : Results.Json(new { state = "done", result = JsonSerializer.Serialize(new { url = $"/download/{taskId}.csv" }) });
        });

        app.MapGet("/download/{file}", (string file, HttpContext http) =>
        {
            if (!SignedIn(http)) return Results.Unauthorized();
            return exports.TryGetValue(Path.GetFileNameWithoutExtension(file), out var export)
                ? Results.Text(export.Csv, "text/csv")
                : Results.NotFound();
        });
    }

    private static bool TryDate(string? value, out DateTime date) =>
        DateTime.TryParseExact(value, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
