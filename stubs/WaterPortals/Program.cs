// Stand-in for the two water-meter portals the service polls, which these machines cannot reach:
// Eye On Water (sign-in, range export, CSV download) and My 360 (its identity server with the
// authorization-code flow and PKCE, the accounts API and the consumption API). Every answer is
// computed from the data file it is started with and from the request.
//
//   dotnet run --project stubs/WaterPortals -- --urls http://127.0.0.1:5080 --data "$PWD/stubs/WaterPortals/sample-data.json"
using WaterPortals;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var data = PortalData.Load(builder.Configuration["data"]
    ?? throw new ArgumentException("Start the stand-in with --data <file>."));

EyeOnWaterRoutes.Map(app, data);
My360Routes.Map(app, data);

app.Run();
