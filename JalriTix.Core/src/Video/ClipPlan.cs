namespace JalriTix.Core.Video;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// What a saved clip will be: the lengths and sizes on offer and the budgets behind them.
/// </summary>
/// <remarks>
/// Small keeps the whole file under <see cref="SmallLimitBytes"/>, aiming at <see cref="SmallBudgetBytes"/>,
/// at most six megabits a second and fit within <see cref="SmallWidth"/> by <see cref="SmallHeight"/>.
/// The other sizes follow the recording: each larger choice up to the one that holds the recording,
/// which keeps the recording's own picture size.
/// </remarks>
public static class ClipPlan
{
    /// <summary>The clip lengths that can be chosen, in seconds.</summary>
    public static readonly int[] Lengths = [10, 20, 30];

    /// <summary>The length an unset or unknown choice falls back to.</summary>
    public const int DefaultLength = 20;

    /// <summary>The most a small file may weigh, in bytes.</summary>
    public const long SmallLimitBytes = 10_000_000;

    /// <summary>What a small clip is kept under, below <see cref="SmallLimitBytes"/>.</summary>
    public const long SmallBudgetBytes = 8_600_000;

    /// <summary>The box the small clip's picture fits inside.</summary>
    public const int SmallWidth = 1_280;
    public const int SmallHeight = 720;
    public const int SmallFrameRate = 30;

    /// <summary>Six megabits a second, the most Small ever asks for.</summary>
    public const uint SmallMaxVideoBitrate = 6_000_000;

    /// <summary>What the sound costs, in bits a second.</summary>
    public const uint SoundBitsPerSecond = 128_000;

    /// <summary>The ids of the small and the full size.</summary>
    public const string SmallId = "small";
    public const string FullId = "full";

    // Stretch sizing: a chosen stretch makes a clip when it is from StretchMinSeconds to
    // StretchMaxSeconds long.

    /// <summary>The shortest stretch that makes a clip, in seconds.</summary>
    public const double StretchMinSeconds = 2.0;

    /// <summary>The longest stretch that makes a clip, in seconds.</summary>
    public const double StretchMaxSeconds = 120.0;

    /// <summary>The longest clip the small size is for, in seconds.</summary>
    public const double SmallMaxSeconds = 30.0;

    /// <summary>How far a stretch may be cut at either end, in seconds, and still count as whole.</summary>
    public const double StretchPartSeconds = 0.5;

    /// <summary>The refusal given when a stretch will not fit.</summary>
    public const string StretchTooLong =
        "Clips can be up to 2 minutes. Show a shorter stretch, or use Save video for the whole stage.";

    /// <summary>The refusal given when a stretch is under <see cref="StretchMinSeconds"/>.</summary>
    public const string StretchTooShort = "A clip is at least 2 seconds. Show a longer stretch.";

    /// <summary>The refusal given when the video does not cover the stretch.</summary>
    public const string StretchNotOnVideo =
        "The video does not cover this stretch.";

    /// <summary>The refusal given when a clip is too long for the small size.</summary>
    public const string SmallTooLong = "Small is for clips up to 30 seconds.";

    /// <summary>The share of a size's rate the encoder is asked for.</summary>
    public const double EncoderAim = 0.93;

    /// <summary>The clip's window in the video in seconds relative to the video, the saved moment two thirds of the way through it.</summary>
    public static (double Start, double End) Window(double moment, double length, double duration)
    {
        if (!(duration > 0) || !(length > 0)) return (0, 0);
        if (duration <= length) return (0, duration);

        var start = Math.Clamp(moment - (length * 2.0 / 3.0), 0, duration - length);
        return (start, start + length);
    }

    /// <summary>The chosen length, or the default for no choice at all and for anything that is not one of <see cref="Lengths"/>.</summary>
    public static int Length(int? seconds)
    {
        return seconds is int chosen && Lengths.Contains(chosen) ? chosen : DefaultLength;
    }

    /// <summary>The picture the small file keeps: the whole frame fit inside the small box, never upscaled, both sides even.</summary>
    public static (int Width, int Height) SmallSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return (SmallWidth, SmallHeight);

        var scale = Math.Min(1.0, Math.Min((double)SmallWidth / width, (double)SmallHeight / height));
        return ((int)(width * scale) & ~1, (int)(height * scale) & ~1);
    }

    /// <summary>The video rate of a small clip of that length: the budget over the seconds, net of the sound, times <c>share</c>,
    ///  clamped between half a megabit and the most Small ever asks for.</summary>
    public static uint SmallVideoBitrate(double seconds, bool sound, double share = 1.0)
    {
        if (!(seconds > 0)) seconds = DefaultLength;
        return (uint)Math.Clamp(((SmallBudgetBytes * 8.0 / seconds) - (sound ? SoundBitsPerSecond : 0)) * share, 500_000, SmallMaxVideoBitrate);
    }

    /// <summary>The video rate of a full-size file: the recorded rate when it is between 1&nbsp;Mbit/s and 50&nbsp;Mbit/s, else 10&nbsp;Mbit/s.</summary>
    public static uint FullVideoBitrate(uint recorded) => recorded is >= 1_000_000 and <= 50_000_000 ? recorded : 10_000_000;

    /// <summary>The sizes offered for a recording: always the small one, then each larger choice up to the one that holds the recording, which keeps the recording's own picture and is labelled as recorded.</summary>
    public static IReadOnlyList<Size> Sizes(int width, int height, double frameRate, uint recordedBitrate)
    {
        var small = SmallSize(width, height);
        var sizes = new List<Size> { new(SmallId, "Small", small.Width, small.Height, SmallFrameRate, 0, false) };
        if (width <= 0 || height <= 0) return sizes;

        var rate = Math.Clamp((int)Math.Round(frameRate), 1, 120);
        var own = (Width: width & ~1, Height: height & ~1);
        var original = VideoSizes.Choices.FirstOrDefault(c => own.Width <= c.Width && own.Height <= c.Height) ?? VideoSizes.P4K;
        foreach (var choice in VideoSizes.Choices)
        {
            if (choice == original)
            {
                sizes.Add(new(choice.Id, own.Height < choice.Height ? $"{own.Height}p" : choice.Name, own.Width, own.Height, rate, RecordedBitrate(recordedBitrate, own.Width, own.Height), true));
                break;
            }
            var picture = VideoSizes.FitWithin(width, height, choice.Width, choice.Height);
            sizes.Add(new(choice.Id, choice.Name, picture.Width, picture.Height, rate, VideoSizes.Bitrate(picture.Width, picture.Height), false));
        }
        return sizes;
    }

    /// <summary>
    /// The rate for the recording's own picture: the file's rate when it is between 1 and 50&nbsp;Mbit/s,
    /// but never below the usual rate for that picture.
    /// </summary>
    public static uint RecordedBitrate(uint fromFile, int width, int height) => Math.Max(VideoSizes.Bitrate(width, height), fromFile is >= 1_000_000 and <= 50_000_000 ? fromFile : 0);

    /// <summary>Which size a caller asked for by id: the first when none is asked, the recording's own size when the id is not offered.</summary>
    public static Size Choose(IReadOnlyList<Size> sizes, string? asked)
    {
        var original = sizes[^1];
        if (string.IsNullOrWhiteSpace(asked)) return sizes[0];
        return sizes.FirstOrDefault(s => s.Id.Equals(asked.Trim(), StringComparison.OrdinalIgnoreCase)) ?? original;
    }

    public static string Remembered(Size size) => size.Id;

    /// <summary>How a stretch fits the video: whole, cut to the video (<see cref="Part"/>), not on it at all, too short or too long.</summary>
    public enum StretchFit { Whole, Part, None, TooShort, TooLong }

    public static (double Start, double End, StretchFit Fit) Stretch(double start, double end, double duration)
    {
        if (!(duration > 0) || !double.IsFinite(start) || !double.IsFinite(end) || end <= start) return (0, 0, StretchFit.None);

        var s = Math.Max(0, start);
        var e = Math.Min(duration, end);
        if (e <= s) return (0, 0, StretchFit.None);

        var length = e - s;
        if (length < StretchMinSeconds) return (s, e, StretchFit.TooShort);
        if (length > StretchMaxSeconds) return (s, e, StretchFit.TooLong);
        return (s, e, s > start + StretchPartSeconds || e < end - StretchPartSeconds ? StretchFit.Part : StretchFit.Whole);
    }

    /// <summary>The refusal given when a step will not give a clip, or <c>null</c> when it will.</summary>
    public static string? StretchRefusal(StretchFit fit) => fit switch
    {
        StretchFit.TooLong => StretchTooLong,
        StretchFit.TooShort => StretchTooShort,
        StretchFit.None => StretchNotOnVideo,
        _ => null,
    };

    /// <summary>Roughly what a size will weigh once written, sound included; a small one never more than <see cref="SmallBudgetBytes"/>.</summary>
    public static long EstimateBytes(Size size, double seconds, bool sound) =>
        !(seconds > 0) ? 0L : size.Small
            ? (long)Math.Round(Math.Min(SmallBudgetBytes, (SmallMaxVideoBitrate + (sound ? SoundBitsPerSecond : 0)) * seconds / 8.0))
            : (long)Math.Round((size.VideoBitrate + (sound ? SoundBitsPerSecond : 0)) * seconds / 8.0);

    /// <summary>The encoder's rate for a size: <see cref="EncoderAim"/> of the size's own rate, a small one's from the clip's length and sound.</summary>
    public static uint EncoderBitrate(Size size, double seconds, bool sound) =>
        size.Small ? SmallVideoBitrate(seconds, sound, EncoderAim) : (uint)Math.Round(size.VideoBitrate * EncoderAim);

    private static readonly Regex MyRefusedCharacters = new("""[<>:"/\\|?*\x00-\x1F]""");

    public static string EstimateText(long bytes)
    {
        var mb = bytes / 1e6;
        var shown = mb >= 10 ? Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) : Math.Max(0.1, mb).ToString("0.0", CultureInfo.InvariantCulture);
        return "about " + shown + " MB";
    }

    /// <summary>The file name offered for a clip: stage, car and time (said as "at" unless it is a stretch), without the characters a path will not take.</summary>
    public static string FileName(string stage, string car, string at, bool stretch = false)
    {
        var parts = string.Join(" ", new[] { stage, car, "clip", at.Length > 0 ? (stretch ? at : "at " + at) : "" }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
        parts = MyRefusedCharacters.Replace(parts, "");
        parts = Regex.Replace(parts, @"\s+", " ").Trim().TrimEnd('.', ' ');
        if (parts.Length == 0 || parts == "clip") parts = "JalriTix clip";
        if (parts.Length > 120) parts = parts[..120].TrimEnd('.', ' ');
        return parts + ".mp4";
    }

    public sealed record Size(string Id, string Name, int Width, int Height, int FrameRate, uint VideoBitrate, bool AsRecorded)
    {
        public bool Small => Id == SmallId;

        public string Label => AsRecorded ? Name + " (as recorded)" : Name;
    }
}
