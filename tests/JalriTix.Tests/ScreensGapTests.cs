/*
 * Drives the app and its parts through temporary folders and simulated packets: the RBR plugin's
 * install lifecycle, the borderless and plugin commands, the live gap against a stored best run,
 * gap text formatting, screen pages read into setups, glyph numbers read from drawn images, the
 * Dr2 lateral sign fix and learned axes kept across a restart. The started-app tests share the
 * start collection, so xUnit runs them one after another.
 */
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Games.Rbr;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Screen;
using JalriTix.Core.Simulation;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

/// <summary>RBR's plugin, borderless switch and live gap; the setup screens and glyph numbers; derived channels.</summary>
[Collection("start")]
public class ScreensGapTests
{
    [Fact]
    public void RbrPluginIsInstalledUpdatedAndRemovedOnlyWhenProvenOurs()
    {
        var dir = Directory.CreateTempSubdirectory("rbr-plugin-").FullName;
        // The game folder, the app's bundled copy and the data folder's install record sit apart
        // in one temporary folder, as the plugin expects them.
        var (game, bundle) = (Path.Combine(dir, "game"), Path.Combine(dir, "app", RbrGapPlugin.BundleFolder, RbrGapPlugin.FileName));
        var installed = Path.Combine(game, "Plugins", RbrGapPlugin.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        Directory.CreateDirectory(Path.GetDirectoryName(bundle)!);
        File.WriteAllText(bundle, "build A");
        var record = Path.Combine(dir, "data", RbrGapPlugin.RecordName);
        var plugin = new RbrGapPlugin(() => game, record, bundle);

        Assert.Equal("not-installed", plugin.Check().State);
        // Installing while the game runs is refused with a message.
        Assert.StartsWith("Close Richard Burns Rally first", plugin.Install(gameRunning: true).Message);
        Assert.True(plugin.Install(false).Ok);
        // An install copies the bundle byte for byte and records it, so Check reports installed.
        Assert.Equal(("installed", "build A"), (plugin.Check().State, File.ReadAllText(installed)));
        File.WriteAllText(bundle, "build B");
        // Changing the bundle makes the installed copy out of date, and the next install replaces
        // it.
        Assert.Equal("out-of-date", plugin.Check().State);
        Assert.StartsWith("The plugin is up to date", plugin.Install(false).Message);
        Assert.Equal("build B", File.ReadAllText(installed));
        Assert.True(plugin.Remove(false).Ok);
        // Removal deletes the installed file and its record together.
        Assert.False(File.Exists(installed) || File.Exists(record));

        // A file in the plugin's place with no record of ours is someone else's: install refuses
        // and remove leaves it as it was.
        File.WriteAllText(installed, "someone else's");
        Assert.Equal("other-file", plugin.Check().State);
        Assert.False(plugin.Install(false).Ok);
        Assert.Equal("The plugin was not installed.", plugin.Remove(false).Message);
        Assert.Equal("someone else's", File.ReadAllText(installed));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RbrBorderlessAndPluginCommandsWorkOnTheGameFolder()
    {
        var game = Directory.CreateTempSubdirectory("rbr-game-").FullName;
        using var s = new Started(rbrFolder: game);
        Assert.Equal("No dxvk.conf in the game folder.", s.Do("borderless rbr"));
        // One live line and one commented copy; setting borderless must change only the live line
        // and keep the original as a backup.
        const string conf = "dxvk.allowFse = True\n# dxvk.allowFse = True\n";
        File.WriteAllText(Path.Combine(game, RbrDisplay.FileName), conf);
        Assert.Equal("Exclusive fullscreen is allowed.", s.Do("borderless rbr"));
        Assert.StartsWith("Borderless: exclusive fullscreen is off. (backup", s.Do("borderless rbr set"));
        Assert.Equal("dxvk.allowFse = False\n# dxvk.allowFse = True\n", File.ReadAllText(Path.Combine(game, RbrDisplay.FileName)));
        Assert.Equal(conf, File.ReadAllText(Path.Combine(game, RbrDisplay.FileName + RbrDisplay.BackupSuffix)));

        // The test build carries no plugin binary.
        Assert.Equal("Plugin: no-game", s.Do("rbr-plugin"));
        Directory.CreateDirectory(Path.Combine(game, "Plugins"));
        Assert.Equal("Plugin: no-plugin", s.Do("rbr-plugin check"));
        Assert.Equal("This copy of JalriTix does not carry the plugin.", s.Do("rbr-plugin install"));
        Directory.Delete(game, true);
    }

    [Fact]
    public void RbrLiveGapFollowsTheBestRunOfTheSameStageAndCar()
    {
        using var s = new Started();
        // The stored RBR run on stage 3 becomes the best run the gap follows.
        var best = s.App.Store.Load(s.Simulate("rbr 3"))!;
        var (errors, hadBest) = (new List<double>(), new List<bool>());
        // For each drawn gap, the expected gap is the race time less the best run's time at the
        // same distance, interpolated linearly between samples: best samples at 100 and 110 with
        // times 10 and 11 give 10.5 at 105, so a race time of 11 expects 0.5.
        s.App.Rbr.PacketSeen += (p, _) =>
        {
            if (p.RaceTime <= 0 || s.App.RbrGap.Draw() is not (true, _) || s.App.RbrGap.LastGap is not { } gap) return;
            var i = Array.FindIndex(best[Ch.Distance], d => d >= p.DriveLineLocation);
            // FindIndex gives -1 past the best run's end and 0 at its first sample, neither of
            // which has a sample before it to interpolate from.
            if (i < 1) return;
            var (d, t) = (best[Ch.Distance], best[Ch.Time]); // the best run's time at this distance
            errors.Add(Math.Abs(gap - p.RaceTime + t[i - 1] + (p.DriveLineLocation - d[i - 1]) / (d[i] - d[i - 1]) * (t[i] - t[i - 1])));
        };
        // Ace on stage 4 has no best of that stage; Clubman on stage 3 does, which is what hadBest
        // asserts.
        foreach (var (seed, driver) in new[] { (4, SimDriver.Ace), (3, SimDriver.Clubman) })
        {
            var stage = SimStage.Generate(seed, 3000);
            s.App.Profiles.Refresh().Wait(); // a profile build takes the thread pool the best run loads on
            var t0 = DateTime.UtcNow;
            foreach (var (time, data) in RbrSimulator.Packets(stage, Simulator.Drive(stage, driver)))
            {
                if (time < 0) Thread.Sleep(1); // the countdown, while the best run loads
                s.App.Rbr.Handle(data, t0.AddSeconds(time));
            }
            hadBest.Add(s.App.RbrGap.LastCost!.HadBest);
        }
        var shown = s.App.RbrGap.Draw();
        // The last saved run is Clubman's, so the final gap is its time less the best time.
        var slow = s.App.Store.GetMeta(s.App.LastSavedId!)!;
        Assert.Equal([false, true], hadBest);
        Assert.True(errors.Count > 1000);
        // Over a thousand packets were checked and none strayed by 0.1 seconds.
        Assert.True(errors.Max() < 0.1);
        Assert.Equal((true, GapText.Format(slow.TimeSeconds - best.Meta.TimeSeconds)), shown);
        Assert.Equal(shown.Text, s.App.RbrGap.LastCost!.FinalText);
    }

    /// <summary>
    /// Positive gaps carry a plus, and one decimal rounds 1.25 up to 1.3 and -0.04 to an unsigned
    /// 0.0.
    /// </summary>
    [Theory]
    [InlineData(1.25, "+1.3")]
    [InlineData(-0.04, "0.0")]
    public void GapTextHasSignAndOneDecimal(double gap, string text) => Assert.Equal(text, GapText.Format(gap));

    [Fact]
    public void GapTextHoldsTheShownFigureAcrossARoundingBoundary()
    {
        // With 1.2 shown, 1.25 sits on the boundary and the figure holds; 1.27 is past it and
        // moves to 1.3.
        Assert.Equal(1.2, GapText.Steady(1.2, 1.25));
        Assert.Equal(1.3, GapText.Steady(1.2, 1.27));
    }

    [Fact]
    public void WrcSurfaceReadOffTheServiceAreaIsSavedWithTheRun()
    {
        using var s = new Started();
        // A service area page whose surface line says Asphalt, over a blank 1920 by 1080 image.
        var service = WrcScreenParser.Parse(new ScreenText([
            new("SERVICE AREA", .05, .07, .2, .025), new("100% Asphalt", .10, .60, .1, .02)]), new GrayImage(new byte[1920 * 1080], 1920, 1080));
        s.App.WrcSetup.Observe(service, DateTime.UtcNow);
        // The surface seen before the run is saved as Tarmac in the next run's conditions.
        Assert.Equal("Tarmac", s.App.Store.GetMeta(s.Simulate("wrc"))!.Conditions?.Surface);
    }

    [Fact]
    public void WrcTuningPageIsReadAndBelievedOnTheSecondSighting()
    {
        var blank = new GrayImage(new byte[1920 * 1080], 1920, 1080);
        var damping = WrcScreenParser.Parse(new ScreenText([
            new("DAMPING", .05, .07, .1, .025), new("Front Slow Bump", .05, .20, .15, .02), new("4.50", .37, .20, .04, .02),
            new("1.00 - 10.00", .50, .20, .08, .02), new("Bump Stop", .05, .30, .1, .02), new("3", .37, .30, .02, .02)]), blank);
        Assert.Equal("DAMPING", damping.Page);
        // The value is carried twice, with the row key and the printed range.
        Assert.Equal(new ScreenRow("Front Slow Bump", "4.50", "4.50", "damp.frontSlowBump", "1.00 - 10.00"), damping.Rows[0]);
        // A label with no known key gets one built from the page and label.
        Assert.Equal("wrc.damping.bumpstop", damping.Rows[1].Key);
        var springs = WrcScreenParser.Parse(new ScreenText([
            new("SPRINGS", .05, .07, .1, .025), new("Front Ride Height", .05, .20, .15, .02), new("85", .37, .20, .04, .02)]), blank);
        // A bare ride height gains its unit, 85 becoming 85 mm.
        Assert.Equal(("spring.frontHeight", "85 mm"), (springs.Rows[0].Key, springs.Rows[0].Value));

        var capture = new WrcSetupCapture();
        capture.Observe(damping, DateTime.UtcNow);
        // One sighting gives no setup; the same page seen twice does.
        Assert.Null(capture.ToSetup());
        capture.Observe(damping, DateTime.UtcNow);
        var setup = capture.ToSetup()!;
        Assert.Equal(["damp.frontSlowBump", "wrc.damping.bumpstop"], setup.Values.Keys.Order());
        Assert.Equal("1.00 - 10.00", setup.Ranges["damp.frontSlowBump"]);
        Assert.Equal("Bump Stop", setup.Labels.Single(l => l.Key == "wrc.damping.bumpstop").Value);
    }

    [Fact]
    public void Dr2TuneSheetIsReadAndANewSetupNameClearsTheOldValues()
    {
        // Builds a tune sheet with one setup name and one value row; the page name is worked out
        // from the label.
        AcrScreen Sheet(string title, string label, string value) => Dr2ScreenParser.Parse(new ScreenText([
            new("TUNE VEHICLE", .05, .05, .2, .03), new(title, .05, .12, .2, .035),
            new(label, .06, .40, .1, .02), new(value, .52, .40, .06, .02)]));
        var springs = Sheet("Class A - gravel", "Front Ride Height", "85.00 mm");
        // The setup name is read back title-cased: gravel becomes Gravel.
        Assert.Equal(("SETUP SPRINGS", "85.00 mm", "Class A - Gravel"),
            (springs.Page, springs.Values["spring.frontHeight"], springs.Facts["setupName"]));
        var brakes = Sheet("Class B - Tarmac", "Brake Bias", "62");
        // A bare brake bias gains a percent sign.
        Assert.Equal(("SETUP BRAKES", "62%"), (brakes.Page, brakes.Values["brakes.bias"]));

        var capture = new AcrSetupCapture();
        capture.Observe(springs, DateTime.UtcNow);
        Assert.Null(capture.ToSetup());
        capture.Observe(springs, DateTime.UtcNow);
        Assert.Equal("85.00 mm", capture.ToSetup()!.Values["spring.frontHeight"]);
        capture.Observe(brakes, DateTime.UtcNow);
        capture.Observe(brakes, DateTime.UtcNow);
        // Two sightings of a sheet with a new setup name drop the values of the old setup.
        Assert.False(capture.Values.ContainsKey("spring.frontHeight"));
        Assert.Equal("Class B - Tarmac", capture.Facts["setupName"]);
    }

    /// <summary>Seven-segment figures, 20 by 30 pixels with 4-pixel strokes, white on black; '.' a 4-pixel dot, '-' a bar, 'T' a letter.</summary>
    private static GrayImage Draw(string text)
    {
        // Each figure takes 26 pixels, a 20-pixel glyph and a 6-pixel gap, between 4-pixel
        // margins: ten digits give 8 + 260 = 268 wide.
        int w = 8 + 26 * text.Length, h = 50, top = 10;
        var pixels = new byte[w * h];
        void Fill(int x, int y, int width, int height)
        {
            for (int r = y; r < y + height; r++)
                for (int c = x; c < x + width; c++) pixels[r * w + c] = 255;
        }
        // Segments lit for each digit, indexed by the digit.
        string[] lit = ["abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg"];
        int x = 4;
        foreach (var ch in text)
        {
            if (ch == ' ') { x += 12; continue; }
            if (ch == '.') { Fill(x, top + 26, 4, 4); x += 10; continue; }
            if (ch == '-') { Fill(x, top + 13, 14, 4); x += 20; continue; }
            // The T is a crossbar and stem, a shape no digit template matches.
            if (ch == 'T') { Fill(x - 2, top, 20, 4); Fill(x + 6, top, 4, 30); x += 26; continue; }
            // Only digits reach here: ch - '0' indexes lit, so any other character would fall
            // outside it.
            foreach (var segment in lit[ch - '0'])
                switch (segment)
                {
                    case 'a': Fill(x, top, 20, 4); break;
                    case 'b': Fill(x + 16, top, 4, 15); break;
                    case 'c': Fill(x + 16, top + 15, 4, 15); break;
                    case 'd': Fill(x, top + 26, 20, 4); break;
                    case 'e': Fill(x, top + 15, 4, 15); break;
                    case 'f': Fill(x, top, 4, 15); break;
                    case 'g': Fill(x, top + 13, 20, 4); break;
                }
            x += 26;
        }
        return new GrayImage(pixels, w, h);
    }

    [Fact]
    public void GlyphReaderReadsNumbersWithTemplatesCutFromAnImage()
    {
        // The templates are the cells cut from one drawn row of the ten digits, so reading uses
        // the same shapes it was taught.
        var glyphs = GlyphReader.Segment(Draw("0123456789"), 0, 0, 268, 50);
        var templates = Enumerable.Range(0, 10).ToDictionary(d => (char)('0' + d), d => glyphs[d].Cells);
        string Read(string drawn, bool strict = false) => GlyphReader.ReadNumber(Draw(drawn), 0, 0, 8 + 26 * drawn.Length, 50, templates, strict);

        Assert.Equal("12.5", Read("12.5"));
        Assert.Equal("-3", Read("-3"));
        // Three spaces, 36 pixels, split two numbers; seven characters make 8 + 182 = 190 wide.
        Assert.Equal(["10", "20"], GlyphReader.ReadNumbers(Draw("10   20"), 0, 0, 190, 50, templates));
        // The loose read stops at the T and gives 12; the strict read rejects the whole field.
        Assert.Equal(("12", ""), (Read("12T"), Read("12T", strict: true)));
        // Flat grey with no strokes yields no number.
        Assert.Equal("", GlyphReader.ReadNumber(new GrayImage(Enumerable.Repeat((byte)128, 400 * 50).ToArray(), 400, 50), 0, 0, 400, 50, templates));
        // One white and one black BGRA pixel become gray values 255 and 0.
        Assert.Equal([255, 0], GrayImage.FromBgra([255, 255, 255, 255, 0, 0, 0, 255], 2, 1).Pixels);
    }

    [Fact]
    public void Dr2LateralAccelerationRunningTheWrongWayIsFlippedBack()
    {
        var run = Dr2Simulator.Record(SimStage.Generate(2, 3000), SimDriver.Ace)!;
        var right = run[Ch.LatG].ToArray();
        // The recording as made has the right signs, so Fix changes nothing.
        Assert.False(AccelerationSigns.Fix(run).Changed);
        for (int i = 0; i < run.Count; i++) run[Ch.LatG][i] = -run[Ch.LatG][i];
        var signs = AccelerationSigns.Fix(run);
        // With lateral G negated, Fix flips it back and finds longitudinal G agreeing.
        Assert.Equal((AccelerationSigns.Flipped, AccelerationSigns.Agrees), (signs.Lateral.Outcome, signs.Longitudinal.Outcome));
        Assert.Equal(right, run[Ch.LatG]);
    }

    [Fact]
    public void LearnedAxesAreHandedBackAtTheNextStart()
    {
        using var s = new Started();
        s.Simulate("acr");
        // After the simulated ACR run the axes differ from the default convention, so there is
        // something learned to hand back.
        Assert.NotEqual(new AcrAxes.Convention(), s.App.Acr.Axes);
        var o = s.App.Options;
        // Same options on fresh ports, so the second app can listen while the first still runs,
        // and it must load the axes the first learned.
        using var again = new App(o with { WrcPort = Started.FreePort(), WrcEventPort = Started.FreePort(), RbrPort = Started.FreePort(),
            Dr2Port = Started.FreePort() }, _ => { }, s.Speech);
        Assert.Equal(s.App.Acr.Axes, again.Acr.Axes);
    }
}
