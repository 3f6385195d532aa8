// ShareCard - the shareable summary of a single run: its facts, its verdict
// and its route, drawn by the renderer.
//
// Everything here is a pure function of facts already on disk: the run (for its
// metadata and trace), the comparison with its per-zone results, and the
// summarised review's findings and words. Personal-best pairs runs by
// (game, stage, car) only; see PersonalBest below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis {
    /// <summary>The exact picture the renderer draws and nothing else.
    /// <c>Map</c> is the run's route as <c>[x, z]</c> points rounded to a
    /// tenth, taken about every eight metres plus the final point.</summary>
    public sealed record ShareCardContent(string? Game, string? GameName, string? Location, string? Stage, string? Car,
        string? Conditions, bool Finished, double? TimeSeconds, double PenaltySeconds, bool PersonalBest,
        IReadOnlyList<ShareItem> Items, string? Summary, string? GoingWell, IReadOnlyList<double[]>? Map);

    public static class ShareCard {
        public const int Width = 1200, Height = 675;
        public const int MaxItems = 3;
        const int MapStep = 8;

        /// <summary><c>True</c> if a run has something honest to say: a
        /// recorded run that is not one the user asked to discard.</summary>
        public static bool Offered(RunMeta meta, AttemptIndex attempts) => meta.Source == "recorded"
            && !attempts.IsAbandoned(meta.Id);

        /// <summary><c>True</c> if a finished, timed run beats every other
        /// finished, timed recorded run of the same game, stage and car by more
        /// than half a millisecond, penalties included.</summary>
        public static bool PersonalBest(RunMeta run, IEnumerable<RunMeta> all) {
            if (!run.Finished || run.TimeSeconds <= 0) return false;
            double mine = Total(run);
            return all.Where(m => m.Id != run.Id && m.Source == "recorded" && m.Finished && m.TimeSeconds > 0
                    && m.Game == run.Game && m.StageKey == run.StageKey && m.Car == run.Car)
                .All(m => mine < Total(m) - 0.0005);
        }

        /// <summary>A run's time including its penalties.</summary>
        static double Total(RunMeta m) => m.TimeSeconds + m.PenaltySeconds;

        /// <summary><c>Season</c>, <c>TimeOfDay</c>, <c>Weather</c>,
        /// <c>Surface</c>, <c>SurfaceState</c> trimmed and joined by " · " in
        /// this order, or <c>null</c> when none of them is known.</summary>
        public static string? ConditionsLine(RunConditions? c) {
            if (c == null) return null;
            var parts = new[] { c.Season, c.TimeOfDay, c.Weather, c.Surface, c.SurfaceState }
                .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }

        /// <summary>Build the card's picture. <paramref name="gameName"/> is
        /// the catalog's display name when the game is known, <c>null</c>
        /// otherwise. A run that did not finish has no time and is never a
        /// personal best. <paramref name="personalBest"/> is
        /// <see cref="PersonalBest"/>'s answer, computed by the caller that
        /// already holds the whole session rather than here.</summary>
        public static ShareCardContent Build(Run run, Comparison self, SoloReview review, WorkNext words,
            string? gameName, bool personalBest) {
            var m = run.Meta;
            var trace = self.You;
            var x = trace[Ch.X]; var z = trace[Ch.Z];
            // The biggest losses first, at most MaxItems of them, numbered from 1 for the map pins.
            var items = review.Findings.Where(f => f.Seconds > 0).OrderByDescending(f => f.Seconds).Take(MaxItems)
                .Select((f, k) => ApexPoint(self, f, k + 1)).ToList();
            // One point about every MapStep metres over the trace's own step, plus the final point.
            int step = Math.Max(1, (int)Math.Round(MapStep / Math.Max(trace.Step, 0.01f)));
            var path = new List<double[]>();
            for (int i = 0; i < trace.Count; i += step) path.Add(new double[] { Math.Round(x[i], 1), Math.Round(z[i], 1) });
            if (trace.Count > 0 && (trace.Count - 1) % step != 0) path.Add(new double[] { Math.Round(x[^1], 1), Math.Round(z[^1], 1) });
            // The time includes penalties, and only a finished run has one.
            return new ShareCardContent(
                m.Game, gameName, m.Location, m.Stage, m.Car, ConditionsLine(m.Conditions),
                m.Finished,
                m.Finished ? m.TimeSeconds + m.PenaltySeconds : null,
                m.PenaltySeconds,
                m.Finished && personalBest,
                items,
                words?.Summary, items.Count == 0 ? words?.GoingWell : null,
                path);
            (double, double) Where(double metres) {
                int idx = trace.Count == 0 ? 0 : Math.Clamp((int)Math.Round(metres / trace.Step), 0, trace.Count - 1);
                var pos = trace.Count == 0 ? (0f, 0f) : (x[idx], z[idx]);
                return ((double)pos.Item1, (double)pos.Item2);
            }
            ShareItem ApexPoint(Comparison cmp, Finding f, int k) {
                var result = cmp.Zones.First(r => r.Zone.Index == f.ZoneIndex);
                var (ax, az) = Where(result.ApexMetres);
                return new ShareItem(k, Math.Round(f.Seconds, 2), f.Estimated, Coach.Causes[f.Row].Label,
                    result.Zone.Name, Math.Round(result.ApexMetres), Math.Round(ax, 1), Math.Round(az, 1));
            }
        }

        /// <summary>The characters Windows forbids in a file name.</summary>
        static Regex Refused() => new(@"[<>:""/\\|?*\x00-\x1F]");

        /// <summary><c>"Stage Car Time"</c> minus every character Windows
        /// forbids in a file name, whitespace folded and trimmed of the
        /// trailing dots and spaces Windows also dislikes, <c>"JalriTix
        /// run"</c> when nothing is left at all; capped at 120 characters.</summary>
        public static string FileName(string? stage, string? car, string? time, string extension = ".png") {
            var title = string.Join(" ", new[] { stage, car, time }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
            title = Refused().Replace(title, "");
            title = Regex.Replace(title, @"\s+", " ").Trim().TrimEnd('.', ' ');
            if (title.Length == 0) title = "JalriTix run";
            if (title.Length > 120) title = title[..120].TrimEnd('.', ' ');
            return title + extension;
        }

    }
}
