namespace WaterIngestionService.Models;

/// <summary>
/// Portal-agnostic raw reading — what every water portal adapter emits before
/// assembly. EyeOnWater fills it from its export CSV, my360 from its nested
/// usage JSON; from here on nothing cares which.
/// </summary>
public sealed class WaterReadingRow
{
    /// <summary>Portal meter key — EyeOnWater's meter number or my360's
    /// meternumber.</summary>
    public required string ExternalMeterId { get; init; }

    /// <summary>Portal clock, unspecified Kind.</summary>
    public DateTime ReadTimeLocal { get; init; }

    /// <summary>
    /// Gallons for this row's interval, and zero is a real value. For my360 it is one hour's
    /// consumption.
    /// </summary>
    public decimal Gallons { get; init; }

    /// <summary>Cumulative register (odometer) in gallons; null when the
    /// portal did not carry one for this row.</summary>
    public decimal? RegisterRead { get; init; }
}
