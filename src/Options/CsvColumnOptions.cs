namespace WaterIngestionService.Options;

/// <summary>
/// Meter-reading CSV contract. Service config can override headers (for example another
/// water district or a renamed export) without changing code.
/// </summary>
public sealed class CsvColumnOptions
{
    public const string Section = "CsvColumns";

    /// <summary>
    /// Properties missing from the CsvColumns section keep these defaults, so one header can be
    /// overridden on its own.
    /// </summary>
    public string MeterId { get; set; } = "Meter_ID";
    public string Timestamp { get; set; } = "Read_Time";
    public string Read { get; set; } = "Read";
    public string Flow { get; set; } = "Flow";
    /// <summary>Optional timestamp format.</summary>
    public string TimestampFormat { get; set; } = "";
}
