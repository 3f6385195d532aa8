using System;
using System.Collections.Generic;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis
{
    /// <summary>
    /// A lap resampled onto an equal-distance grid, so any two laps can be compared sample by
    /// sample: sample i is at i * Step metres. The channel values are interpolated between the
    /// run's own samples.
    /// </summary>
    public sealed class Trace
    {
        public float Step { get; }
        public int Count { get; }

        /// <summary>Indexed by Ch, like Run.Data. Every array has Count values.</summary>
        public float[][] Data { get; }

        /// <summary>One channel's values, looked up by the channel's enum value.</summary>
        public float[] this[Ch ch] => Data[(int)ch];

        /// <summary>Metres at sample i.</summary>
        public float Metres(int index) => index * Step;

        private Trace(float step, int count, float[][] data)
        {
            Step = step;
            Count = count;
            Data = data;
        }

        /// <summary>
        /// Resamples a run onto an equal-distance grid along its Distance channel. Channels are
        /// linearly interpolated between the run's own samples; Gear is not a number to average,
        /// so it takes the value of the nearer run sample instead.
        /// </summary>
        public static Trace FromRun(Run run, float step = 1f)
        {
            float[] t = run[Ch.Distance];

            // Keep a reading only where the distance actually advances.
            var keep = new List<int>(t.Length);
            float last = float.NegativeInfinity;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] > last + 0.001f) { keep.Add(i); last = t[i]; }
            }

            var data = new float[Channels.Count][];
            if (keep.Count < 2 || last <= 0f)
            {
                // No usable distance axis: return an empty trace.
                for (int ch = 0; ch < data.Length; ch++) data[ch] = Array.Empty<float>();
                return new Trace(step, 0, data);
            }

            int count = (int)MathF.Floor(last / step) + 1;
            for (int ch = 0; ch < data.Length; ch++) data[ch] = new float[count];

            // Distance only ever increases, so the cursor into the kept samples never goes back.
            int cursor = 0;
            for (int i = 0; i < count; i++)
            {
                float d = i * step;
                while (cursor < keep.Count - 2 && t[keep[cursor + 1]] < d) cursor++;

                int a = keep[cursor];
                int b = keep[cursor + 1];
                float span = t[b] - t[a];
                float u = span > 0 ? Math.Clamp((d - t[a]) / span, 0f, 1f) : 0f;

                for (int ch = 0; ch < data.Length; ch++)
                {
                    float[] src = run.Data[ch];
                    data[ch][i] = ch == (int)Ch.Gear
                        ? (u < 0.5f ? src[a] : src[b])
                        : src[a] + (src[b] - src[a]) * u;
                }
                data[(int)Ch.Distance][i] = d;
            }

            return new Trace(step, count, data);
        }
    }
}
