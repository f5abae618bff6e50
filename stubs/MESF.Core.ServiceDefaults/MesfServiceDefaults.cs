// Stand-in for MESF.Core.ServiceDefaults, the maker's shared service-defaults library, which no
// package registry serves. It holds only what the service's Program.cs calls: Windows-service
// hosting under the configured service name; elsewhere the process runs as a console service.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MESF.Core.ServiceDefaults;

/// <summary>Identity of a MESF service, set by the caller of AddMesfServiceDefaults.</summary>
public sealed class MesfServiceDefaultsOptions
{
    public string Project { get; set; } = "";
    public string WindowsServiceName { get; set; } = "";
    public string LegacyAppLabel { get; set; } = "";
}

public static class MesfServiceDefaultsExtensions
{
    public static HostApplicationBuilder AddMesfServiceDefaults(
        this HostApplicationBuilder builder, string serviceName, Action<MesfServiceDefaultsOptions> configure)
    {
        var options = new MesfServiceDefaultsOptions();
        configure(options);

        // AddWindowsService does nothing unless the process was started by the Windows service
        // control manager, so the same host runs as a console service everywhere else.
        builder.Services.AddWindowsService(o =>
            o.ServiceName = string.IsNullOrWhiteSpace(options.WindowsServiceName) ? serviceName : options.WindowsServiceName);
        return builder;
    }
}
