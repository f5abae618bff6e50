/*
 * Sets up and runs the ingestion host. It binds four option sections and overlays the portal
 * passwords from environment variables. It registers the parsers, both portal clients and the
 * repository as singletons. It then wraps each client in a WaterPortalSchedule, and the Worker
 * consumes those schedules to poll each portal.
 */
using MESF.Core.ServiceDefaults;
using Microsoft.Extensions.Options;
using WaterIngestionService;
using WaterIngestionService.Csv;
using WaterIngestionService.Data;
using WaterIngestionService.EyeOnWater;
using WaterIngestionService.My360;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

var builder = Host.CreateApplicationBuilder(args);

builder.AddMesfServiceDefaults("water-ingestion-service", o =>
{
    o.Project = "dorvator-mill";
    o.WindowsServiceName = "DorvatorWaterIngestionService";
    o.LegacyAppLabel = "water-ingestion";
});

// Each options class is bound to the configuration section named by its own Section constant.
builder.Services.Configure<EyeOnWaterOptions>(builder.Configuration.GetSection(EyeOnWaterOptions.Section));
builder.Services.Configure<My360Options>(builder.Configuration.GetSection(My360Options.Section));
builder.Services.Configure<WaterIngestionOptions>(builder.Configuration.GetSection(WaterIngestionOptions.Section));
builder.Services.Configure<CsvColumnOptions>(builder.Configuration.GetSection(CsvColumnOptions.Section));
// On the servers the portal passwords come from these variables; an unset one keeps the configured value.
builder.Services.PostConfigure<EyeOnWaterOptions>(o => o.Password = Environment.GetEnvironmentVariable("EYEONWATER_PASSWORD") ?? o.Password);
builder.Services.PostConfigure<My360Options>(o => o.Password = Environment.GetEnvironmentVariable("MY360_PASSWORD") ?? o.Password);

builder.Services.AddSingleton<WaterReadingCsvParser>();
builder.Services.AddSingleton<My360UsageParser>();
// The clients are registered as concrete types because the schedule factories below resolve them
// by class.
builder.Services.AddSingleton<EyeOnWaterClient>();
builder.Services.AddSingleton<My360Client>();
builder.Services.AddSingleton<IWaterReadingRepository, WaterReadingRepository>();

// Build the per-portal schedule: each portal may poll on its own cadence, falling back to
// the shared poll interval.
var defaultIntervalMinutes = builder.Configuration.GetValue<int?>($"{WaterIngestionOptions.Section}:PollIntervalMinutes") ?? 10;

// The portal's own PollIntervalMinutes wins over the shared value, and Math.Max floors the result
// at one minute. For example, 0 gives 1 minute, while null with no shared setting gives 10.
builder.Services.AddSingleton(sp => new WaterPortalSchedule(
    sp.GetRequiredService<EyeOnWaterClient>(),
    TimeSpan.FromMinutes(Math.Max(1, sp.GetRequiredService<IOptions<EyeOnWaterOptions>>().Value.PollIntervalMinutes ?? defaultIntervalMinutes))));

builder.Services.AddSingleton(sp => new WaterPortalSchedule(
    sp.GetRequiredService<My360Client>(),
    TimeSpan.FromMinutes(Math.Max(1, sp.GetRequiredService<IOptions<My360Options>>().Value.PollIntervalMinutes ?? defaultIntervalMinutes))));

// The Worker receives both schedules through IEnumerable<WaterPortalSchedule>, in registration
// order.
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
