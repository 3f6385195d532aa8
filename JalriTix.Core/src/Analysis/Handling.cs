using System.Diagnostics.CodeAnalysis;

namespace JalriTix.Core.Analysis;

/// <summary>A single slip level.</summary>
/// <param name="Slip">The slip value.</param>
public sealed record SlipLevel(double Slip);

/// <summary>Front and rear braking levels.</summary>
/// <param name="Front">Front level, or null.</param>
/// <param name="Rear">Rear level, or null.</param>
/// <param name="RearMark">Marker text for the rear level.</param>
public sealed record BrakingLevel(double? Front, double? Rear, string RearMark);

/// <summary>A single deceleration level.</summary>
/// <param name="G">Deceleration, g.</param>
public sealed record DecelLevel(double G);

/// <summary>One 10 km/h band of the stage-travel slip sweep.</summary>
/// <param name="From">Band start, km/h.</param>
/// <param name="To">Band end (exclusive), km/h.</param>
/// <param name="Samples">Stage-travel samples in the band.</param>
/// <param name="AgainstCellG">DecelG minus the median of all samples in its (gear, 10 km/h) cell; <c>NaN</c> under 30 samples — read together with <see cref="PowerBand.Cells"/>.</param>
public sealed record SlipBand(double From, double To, int Samples, double AgainstCellG);

/// <summary>One (gear, 10 km/h) power cell — the even-grip baseline.</summary>
/// <param name="Gear">Gear, 0 = unknown.</param>
/// <param name="SpeedCell">Floor(speed / 10).</param>
/// <param name="Samples">Samples in the cell.</param>
/// <param name="MeanG">Mean deceleration in the cell.</param>
public sealed record PowerCell(int Gear, int SpeedCell, int Samples, double MeanG);

/// <summary>Per-speed slip curve for one DecelG range, with the power surface.</summary>
/// <param name="From">Range start, g.</param>
/// <param name="To">Range end (exclusive), g; for the beyond range, the observed ceiling.</param>
/// <param name="FallsBeyond">True when this range's own top band measured positive slip.</param>
/// <param name="Bands">The 10 km/h profile, lowest first.</param>
/// <param name="Cells">The (gear, 10 km/h) power surface across all ranges.</param>
public sealed record PowerBand(double From, double To, bool FallsBeyond, IReadOnlyList<SlipBand> Bands, IReadOnlyList<PowerCell>? Cells = null)
{
    /// <summary>The even-grip brake g this range would produce at the given gear and speed: cell mean deceleration plus the slip gain at that speed. Null under 30 samples in the cell or with no band at the speed.</summary>
    public double? BestAt(int gear, double kmh)
    {
        int cell = (int)(kmh / CauseTuning.ProfilePowerCellKmh);
        var c = Cells?.FirstOrDefault(x => x.Gear == gear && x.SpeedCell == cell);
        var b = Bands.FirstOrDefault(x => kmh >= x.From && kmh < x.To);
        return c is not null && b is not null && c.Samples >= CauseTuning.ProfileBinMinSamples ? Math.Round(c.MeanG + b.AgainstCellG, 4) : null;
    }
}

/// <summary>The lockup sweet spot within one range.</summary>
/// <param name="Finding">Most-negative <see cref="SlipBand.AgainstCellG"/> with at least 30 locked samples, or null.</param>
/// <param name="LockedMinusRollingG">That band's locked DecelG minus the same-speed rolling median, or null.</param>
/// <param name="LockedSamples">Locked-torque samples at that speed.</param>
/// <param name="Bands">Per-speed locked-only profile, for reference.</param>
public sealed record LockFinding(string? Finding, double? LockedMinusRollingG, int LockedSamples, IReadOnlyList<SlipBand> Bands);
