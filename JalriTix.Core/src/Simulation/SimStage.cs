namespace JalriTix.Core.Simulation;

/// <summary>
/// Generated roads. A road is a heading profile built from corners of known radius and length;
/// position falls out of integrating it.
/// </summary>
public sealed class SimStage
{
    public int Id { get; }

    /// <summary>Metres — equals the game distance at scale 1.0.</summary>
    public int Length { get; }

    public double[] X { get; }
    public double[] Z { get; }
    public double[] Heading { get; }
    public double[] Curvature { get; }  // 1/m
    public List<int> Apexes { get; } = new(); // [0, Length]

    private SimStage(int id, int length)
    {
        Id = id;
        Length = length;
        X = new double[length + 1];
        Z = new double[length + 1];
        Heading = new double[length + 1];
        Curvature = new double[length + 1];
    }

    /// <summary>
    /// Corners are placed one after another, straight-separated, with a straight left at the end
    /// so the stage finishes on a straight.
    /// </summary>
    public static SimStage Generate(int seed, int lengthMetres)
    {
        var rng = new Random(seed);
        var stage = new SimStage(seed, lengthMetres);

        double[] radiiChoice = [11, 16, 23, 34, 50, 75, 110, 150];
        var curv = new double[lengthMetres + 1];

        var at = 80;
        while (at < lengthMetres - 120)
        {
            var radius = radiiChoice[rng.Next(radiiChoice.Length)] * (0.9 + rng.NextDouble() * 0.2);
            // Tighter corners may turn further.
            double cornerDeg = radius < 20 ? 170 : radius < 40 ? 120 : 70;
            var sweep = (25 + rng.NextDouble() * (cornerDeg - 25)) * Math.PI / 180;
            var length = Math.Max(10, (int)(radius * sweep));
            var direction = rng.Next(2) == 0 ? -1 : 1;

            if (at + length >= lengthMetres - 60) break;
            for (var i = at; i < at + length; i++)
                curv[i] = direction / radius;
            stage.Apexes.Add(at + length / 2);
            at += length + 40 + rng.Next(260);
        }

        // Smooth the curvature over ±5 m.
        for (var i = 0; i <= lengthMetres; i++)
        {
            var k = 0.0;
            var n = 0;
            for (var j = Math.Max(0, i - 5); j <= Math.Min(lengthMetres, i + 5); j++)
            {
                k += curv[j];
                n++;
            }
            stage.Curvature[i] = k / n;
        }

        // Integrate: heading then position.
        for (var i = 1; i <= lengthMetres; i++)
        {
            stage.Heading[i] = stage.Heading[i - 1] + stage.Curvature[i - 1];
            stage.X[i] = stage.X[i - 1] + Math.Sin(stage.Heading[i - 1]);
            stage.Z[i] = stage.Z[i - 1] + Math.Cos(stage.Heading[i - 1]);
        }
        return stage;
    }
}
