/*
 * Collects per-cell sums and counts of values, optionally split into bands, and reports how each
 * band's values sit relative to their cell's mean. Add fills cells, Sum merges several tallies,
 * and Bands reads the totals while skipping cells below CauseTuning.ProfileBinMinSamples, as
 * UsableSamples does.
 */
namespace JalriTix.Core.Analysis;

public sealed record StartSummary(
    double? Reaction, double? ToFirst, double? ToSecond, bool HasWheels,
    double? Slip, double? ExcessKmh, double? RpmFall, double? ShiftKmh, double? ShiftSeconds,
    double? ToShort = null, double? LowRpm = null);

public sealed class PowerTally
{
    public Dictionary<(int Grid, int Car), Cell> Cells { get; } = [];

    /// <summary>Sečte více tally do jednoho. Bandové součty jsou aditivní.</summary>
    public static PowerTally Sum(IEnumerable<PowerTally> tallies)
    {
        var r = new PowerTally();
        foreach (var t in tallies)
            foreach (var (k, c) in t.Cells)
            {
                if (!r.Cells.TryGetValue(k, out var d))
                    r.Cells[k] = d = new Cell { BandSum = new double[c.BandSum.Length], BandN = new int[c.BandN.Length] };
                d.Sum += c.Sum;
                d.N += c.N;
                for (int b = 0; b < c.BandSum.Length; b++) { d.BandSum[b] += c.BandSum[b]; d.BandN[b] += c.BandN[b]; }
            }
        return r;
    }

    public int Samples => Cells.Values.Sum(c => c.N);

    /// <summary>Vzorky ve skupinách s N&lt;30 nepatří ani do bandů: bandový rozklad počítá
    /// se stejnou množinou vzorků.</summary>
    public int UsableSamples => Cells.Values.Where(c => c.N >= CauseTuning.ProfileBinMinSamples).Sum(c => c.N);

    public void Add((int Grid, int Car) cell, int band, int bands, double value)
    {
        if (!Cells.TryGetValue(cell, out var c)) Cells[cell] = c = new Cell { BandSum = new double[bands], BandN = new int[bands] };
        c.Sum += value; c.N++;
        // A negative band still counts toward the cell's mean but toward no band.
        if (band >= 0) { c.BandSum[band] += value; c.BandN[band]++; }
    }

    public List<SlipBand> Bands(double[] edges)
    {
        // With n+1 edges there are n bands, band b spanning edges[b] to edges[b+1].
        int n = edges.Length - 1;
        var sum = new double[n];
        var cnt = new int[n];
        foreach (var c in Cells.Values)
        {
            if (c.N < CauseTuning.ProfileBinMinSamples) continue;
            double med = c.Sum / c.N;
            for (int b = 0; b < n && b < c.BandN.Length; b++)
            {
                // This adds each band value's deviation from the cell mean: mean 2 with band
                // values 3 and 5 adds 8 - 2*2 = 4.
                sum[b] += c.BandSum[b] - c.BandN[b] * med;
                cnt[b] += c.BandN[b];
            }
        }
        // An empty band reports 0 rather than dividing by zero; for example, 4 over 2 samples
        // gives 2.
        return Enumerable.Range(0, n).Select(b => new SlipBand(edges[b], edges[b + 1], cnt[b],
            cnt[b] == 0 ? 0 : Math.Round(sum[b] / cnt[b], 4))).ToList();
    }

    public sealed class Cell
    {
        public double Sum;
        public int N;
        public double[] BandSum = [];
        public int[] BandN = [];
    }
}
