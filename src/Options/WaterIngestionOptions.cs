namespace WaterIngestionService.Options;

/// <summary>Polling, retry, and backoff policy shared by the water ingestion worker.</summary>
public sealed class WaterIngestionOptions
{
    public const string Section = "WaterIngestion";

    /// <summary>
    /// Program reads this key from configuration directly with its own fallback of 10. Keep the two
    /// defaults equal.
    /// </summary>
    public int PollIntervalMinutes { get; set; } = 10;

    /// <summary>Granularity of the shared loop tick (seconds). Raise it to cut idle wake-ups when every portal polls slowly.</summary>
    public int TickSeconds { get; set; } = 60;

    /// <summary>
    /// This is the total number of attempts, not extra ones. Zero or less still gives one attempt.
    /// </summary>
    public int MaxRetries { get; set; } = 8;
    /// <summary>
    /// Values below 1 are raised to one second.
    /// </summary>
    public int RetryDelaySeconds { get; set; } = 15;
}
