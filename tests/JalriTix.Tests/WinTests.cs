/*
 * Tests the Windows-side pieces: drawing the telemetry strip into a frame buffer, clip sizes and
 * encoder rates, hotkey chord checks, wheel button capture and the video mover. Strip is built
 * once from a simulated Ace run, with only time, throttle, brake and speed filled, and is used by
 * the drawing test.
 */
using JalriTix.Core.Analysis;
using JalriTix.Core.Simulation;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;
using JalriTix.Core.Video;
using JalriTix.Win;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;

namespace JalriTix.Tests;

public class WinTests
{
    /// <summary>
    /// Built once when the class is first used.
    /// </summary>
    private static readonly ClipStrip Strip = DrivenStrip();

    private static ClipStrip DrivenStrip()
    {
        var frames = Simulator.Drive(SimStage.Generate(1, 2000), SimDriver.Ace);
        // One array per channel, each indexed by frame.
        var data = Enumerable.Range(0, Channels.Count).Select(_ => new float[frames.Count]).ToArray();
        for (var i = 0; i < frames.Count; i++)
            (data[(int)Ch.Time][i], data[(int)Ch.Throttle][i], data[(int)Ch.Brake][i], data[(int)Ch.Speed][i]) =
                ((float)frames[i].Time, (float)frames[i].Throttle, (float)frames[i].Brake, (float)frames[i].Speed);
        return ClipStrip.For(new Run(new RunMeta(), data), 0, UnitSystem.Metric)!;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StripDrawsInTheBandOnlyWhicheverWayTheRowsRun(bool bottomUp)
    {
        // Each row holds 200 pixels of 4 bytes plus 16 spare bytes, 816 in all; 64 guard bytes sit
        // before and after, and everything starts grey so any byte not drawn stays 0x80.
        const int width = 200, height = 120, pitch = width * 4 + 16, guard = 64, grey = 0x80;
        var memory = new byte[guard + height * pitch + guard];
        Array.Fill(memory, (byte)grey);
        var time = TimeSpan.FromSeconds(30);
        // Pinned so the address handed to Draw stays fixed while it writes.
        var pinned = GCHandle.Alloc(memory, GCHandleType.Pinned);
        // For bottom-up rows the first row starts at the last row in memory and the stride passed
        // is negative, so the drawer walks backwards.
        var first = pinned.AddrOfPinnedObject() + guard + (bottomUp ? (height - 1) * pitch : 0);
        new ClipStripOverlay(Strip).Draw(first, width, height, bottomUp ? -pitch : pitch, time);
        pinned.Free();

        // Only the bottom band, height × BandShare rows, may be drawn; rows above top must stay
        // grey.
        var band = (int)(height * ClipStrip.BandShare);
        var top = height - band;
        byte[] Pixel(int x, int row)
        {
            // Maps a row counted from the top onto memory for either layout; bottom-up, row 0 sits
            // in the last memory row.
            var at = guard + (bottomUp ? height - 1 - row : row) * pitch + x * 4;
            return memory[at..(at + 4)];
        }

        // The guard bytes on both sides are untouched.
        Assert.All(memory[..guard].Concat(memory[^guard..]), b => Assert.Equal(grey, b));
        // The 16 spare bytes at the end of every row are never written.
        for (var m = 0; m < height; m++)
            Assert.All(memory.AsSpan(guard + m * pitch + width * 4, 16).ToArray(), b => Assert.Equal(grey, b));
        Assert.All(Enumerable.Range(0, top).SelectMany(r => Enumerable.Range(0, width).Select(x => Pixel(x, r))),
            p => Assert.All(p, b => Assert.Equal(grey, b)));
        // Every band row is drawn in its first column, leaving the second byte below 0x80 or above
        // 200.
        Assert.All(Enumerable.Range(top, band).Select(r => Pixel(0, r)), p => Assert.True(p[1] < grey || p[1] > 200));

        // The throttle trace, drawn last, stands at the reading's height just before the playhead.
        var head = (int)(width * ClipStrip.Playhead);
        // Column x shows time + (x / width − Playhead) × WindowSeconds, so the column just left of
        // the playhead lies slightly before the given time.
        var before = time.TotalSeconds + ((double)(head - 1) / width - ClipStrip.Playhead) * ClipStrip.WindowSeconds;
        // Throttle 0–100 maps into the band: 100 lands on top + 1 and 0 on top + 1 + band − 3.
        var y = top + 1 + (int)Math.Round((1 - Strip.At(before).Throttle / 100) * (band - 3));
        // That pixel carries the throttle trace's bytes, and the playhead's column carries its own
        // bytes down to the last row.
        Assert.Equal(new byte[] { 40, 210, 40, 255 }, Pixel(head - 1, y));
        Assert.Equal(new byte[] { 200, 200, 200, 255 }, Pixel(head, height - 1));
    }

    [Fact]
    public void SmallClipGetsAnEncoderRateWithinItsBudget()
    {
        // sizes[0] is the small size checked against its budget; sizes[1] is checked for the plain
        // rate rule.
        var sizes = ClipPlan.Sizes(1920, 1080, 60, 0);
        var rate = ClipPlan.EncoderBitrate(sizes[0], 20, true);
        // For a 20 s clip the rate fits the small byte budget × 8 / 20 s, less the sound's bits
        // per second, and is at least 500 000.
        Assert.InRange(rate, 500_000u, ClipPlan.SmallBudgetBytes * 8 / 20 - ClipPlan.SoundBitsPerSecond);
        // Other sizes get their VideoBitrate × EncoderAim, rounded.
        Assert.Equal((uint)Math.Round(sizes[1].VideoBitrate * ClipPlan.EncoderAim), ClipPlan.EncoderBitrate(sizes[1], 20, true));
    }

    /// <summary>
    /// A 720p source gives Small and its own size; 1440p adds 1080p before its own.
    /// </summary>
    [Theory]
    [InlineData(1280, 720, "Small|720p (as recorded)")]
    [InlineData(2560, 1440, "Small|1080p|1440p (as recorded)")]
    public void SizesAreLabelledByWhatTheyHold(int width, int height, string labels)
        => Assert.Equal(labels, string.Join("|", ClipPlan.Sizes(width, height, 60, 0).Select(s => s.Label)));

    /// <summary>
    /// Only the first chord is valid; the second changes its modifiers, the rest change its key.
    /// </summary>
    [Theory]
    [InlineData(0x2 | 0x4, 0x4F, true)]
    [InlineData(0x8, 0x4F, false)]
    [InlineData(0x2, 0x7B, false)]
    [InlineData(0x2, 0x10, false)]
    [InlineData(0x2, 0x01, false)]
    public void HotkeyChordsAreChecked(int modifiers, int key, bool valid)
        => Assert.Equal(valid, GlobalHotkey.Valid(new HotkeyKeys(modifiers, key, "")));

    [Theory]
    [InlineData(false, WheelEvent.Captured)]
    [InlineData(true, WheelEvent.None)]
    public void WheelCaptureTakesAFreshPressOnly(bool heldFromStart, WheelEvent expected)
    {
        var watch = new WheelButtonWatch();
        var wheel = new ControllerInfo("hid#wheel", 0x46d, 0xc24f, "Wheel");
        // Capture starts at time 0; the first report comes at 10 and the second at 300.
        watch.StartCapture(0);
        watch.Report(wheel, [1, 2, 3], heldFromStart ? new HashSet<int> { 2 } : [], 10);
        // A button already held at 10 and still held at 300 is not taken; pressed only by 300,
        // button 2 is captured.
        Assert.Equal(expected, watch.Report(wheel, [1, 2, 3], new HashSet<int> { 2 }, 300));
        Assert.Equal(heldFromStart ? null : 2, watch.Captured?.Button);
    }

    [Fact]
    public async Task VideoMoverCopiesChecksAndRemoves()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var (from, to) = (Path.Combine(root, "old"), Path.Combine(root, "new"));
        Directory.CreateDirectory(from);
        File.WriteAllBytes(Path.Combine(from, "a.mp4"), [1, 2, 3, 4, 5]);
        // Copying is forced even on the same drive, and 2-byte chunks copy the 5-byte file in
        // three steps: 2, 2 and 1.
        var mover = new VideoMover(Path.Combine(root, "plan.json"), () => false) { RenameOnSameDrive = false, ChunkBytes = 2 };
        // b.mp4 was never written, so only a.mp4 can move and b.mp4 must be reported failed.
        Assert.True(mover.Start(to, [new() { RunId = "1", File = "a.mp4", From = from }, new() { RunId = "2", File = "b.mp4", From = from }]));
        await mover.Resume();

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(to, "a.mp4")));
        Assert.False(File.Exists(Path.Combine(from, "a.mp4")));
        var status = mover.Status!;
        // The move counts one file moved and lists b.mp4 as its only failure.
        Assert.Equal((1, "b.mp4"), (status.Moved, Assert.Single(status.Failed).File));

        // A move started while the last one is still removing an old copy is taken up when that one ends.
        File.WriteAllBytes(Path.Combine(from, "a.mp4"), [1, 2, 3, 4, 5]);
        File.WriteAllBytes(Path.Combine(from, "c.mp4"), [6]);
        // A saved plan with a.mp4 moved but its old copy left makes the new mover's Resume go on
        // to remove that copy.
        var plan = new VideoMovePlan { Target = to, Items = [new() { RunId = "1", File = "a.mp4", From = from, State = VideoMover.Moved, OldCopyLeft = true }] };
        File.WriteAllText(Path.Combine(root, "plan.json"), JsonSerializer.Serialize(plan, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        using var removing = new ManualResetEventSlim();
        using var go = new ManualResetEventSlim();
        // The callback marks the point the test waits on and holds the mover there until go is
        // set.
        mover = new VideoMover(Path.Combine(root, "plan.json"), () => { removing.Set(); go.Wait(); return false; }) { RenameOnSameDrive = false };
        var removingOld = mover.Resume();
        removing.Wait();
        // A new move is accepted while the old copy is still being removed, and is carried out
        // after it.
        Assert.True(mover.Start(to, [new() { RunId = "3", File = "c.mp4", From = from }]));
        go.Set();
        await removingOld;
        // Waits up to 10 s for the move to report done.
        Assert.True(SpinWait.SpinUntil(() => mover.Status!.State == "done", 10_000));
        Assert.Equal(new byte[] { 6 }, File.ReadAllBytes(Path.Combine(to, "c.mp4")));
        Directory.Delete(root, true);
    }
}
