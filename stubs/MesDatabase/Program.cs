// Stand-in for the MES database (SQL Server), which these machines cannot have. A TDS server on
// loopback that Microsoft.Data.SqlClient connects to, doing the work of SWV.GetWaterIngestionWindow
// and SWV.UpsertWaterMeterReadings in memory.
//
//   dotnet run --project stubs/MesDatabase -- --port 14330 --start-date 2026-12-01 [--inactive M1,M2]
//
// --port 0 takes a free port; the port taken is printed on the first line.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using MesDatabase;

var options = args.Chunk(2).Where(p => p.Length == 2).ToDictionary(p => p[0].TrimStart('-'), p => p[1], StringComparer.OrdinalIgnoreCase);
var port = int.Parse(options.GetValueOrDefault("port", "14330"), CultureInfo.InvariantCulture);
var startDate = options.TryGetValue("start-date", out var s)
    ? DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture)
    : DateTime.Today.AddDays(-7);
var inactive = options.GetValueOrDefault("inactive", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

var store = new MesStore(startDate, inactive);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MES database stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, store).RunAsync());
}
