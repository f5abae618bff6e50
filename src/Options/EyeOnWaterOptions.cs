namespace WaterIngestionService.Options;

/// <summary>Eye On Water meter-reading portal: credentials, endpoints, and export request shape.</summary>
public sealed class EyeOnWaterOptions
{
    public const string Section = "EyeOnWater";

    /// <summary>Base URL of the utility&apos;s Eye On Water instance.</summary>
    public string BaseUrl { get; set; } = "https://eyeonwater.com";

    /// <summary>Username / email for the service account.</summary>
    public string Username { get; set; } = "";
    /// <summary>
    /// Username and Password are empty by default and have to come from configuration.
    /// </summary>
    public string Password { get; set; } = "";

    public string SignInPath { get; set; } = "/account/signin";
    public string ExportInitiatePath { get; set; } = "/reports/export_initiate";
    public string ExportStatusPath { get; set; } = "/reports/export_check_status/";

    /// <summary>
    /// Optional pin: restrict the export to one meter&apos;s UUID.
    /// </summary>
    public string MeterUuid { get; set; } = "";

    /// <summary>Portal site and export shape.</summary>
    public string Site { get; set; } = "residential";
    public string Unit { get; set; } = "Gallons";
    public string Resolution { get; set; } = "Hourly";
    public string RowFormat { get; set; } = "range";
    public bool ExportAll { get; set; } = true;

    public int SessionMinutes { get; set; } = 15;
    public int HttpTimeoutSeconds { get; set; } = 180;
    /// <summary>
    /// With the defaults, status polling spans 60 × 5 s = 300 s.
    /// </summary>
    public int ExportPollSeconds { get; set; } = 5;
    public int ExportPollMaxAttempts { get; set; } = 60;
    /// <summary>
    /// Null falls back to WaterIngestion:PollIntervalMinutes, or 10 if that is unset. Values below
    /// 1 become one minute.
    /// </summary>
    public int? PollIntervalMinutes { get; set; }
}
