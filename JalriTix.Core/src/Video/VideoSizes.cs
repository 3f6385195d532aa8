namespace JalriTix.Core.Video;

using System.Globalization;
using System.Linq;

/// <summary>
/// The video resolutions the driver can choose, and the arithmetic behind every answer the panel gives about them.
/// A chosen resolution is a cap on the size the video is recorded at: the game is drawn at the resolution the driver
/// races at, whatever that is, and is scaled down if it is larger. It never turns a smaller resolution into a larger
/// video - a game running below the chosen resolution is recorded at its own size.
/// 
/// The figures the panel gives are made here so that they cannot disagree with one another. Bitrate determines size:
/// every figure the driver reads - what a stretch of video costs in disc, how long a stage can run under the upload
/// limit - is that bitrate applied to a span of time, so they are all made in the one place.
/// </summary>
public static class VideoSizes
{
    /// <summary>
    /// The frame rate of the file with a graphics card doing the encoding. The software fallback records at
    /// SoftwareFrameRate regardless of the choice.
    /// </summary>
    public const int FrameRate = 60;

    public const int SoftwareFrameRate = 30;

    /// <summary>The bitrate a recording at 1080p or below is given, in bits a second.</summary>
    public const uint Bitrate1080 = 10_000_000;

    /// <summary>And of one above 1080p up to 1440p - 16 megabits.</summary>
    public const uint Bitrate1440 = 16_000_000;

    /// <summary>And of one above 1440p - 32 megabits.</summary>
    public const uint Bitrate4K = 32_000_000;

    /// <summary>
    /// The size of the largest video that is uploaded, in bytes: 600 megabytes of 1024 by 1024 bytes. The one limit
    /// covers every video, at whatever resolution.
    /// </summary>
    public const long UploadLimitBytes = 600 * 1024 * 1024;

    /// <summary>The line that tells the driver what a higher resolution costs.</summary>
    public const string CostLine =
        "Higher resolutions make larger files and ask more of your graphics card while you drive. A game "
        + "running below the chosen resolution is recorded at its own size.";

    public const string DuringStage = "Change the video resolution once the stage has ended.";

    public static Choice Default => P1080;

    /// <summary>
    /// The choice a setting's text names by its id (1080p, 1440p or 4k), case blind and with surrounding spaces
    /// ignored, or null when it names none.
    /// </summary>
    public static Choice Known(string? id) =>
        id is null ? null : Choices.FirstOrDefault(c => c.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The choice the standing setting stands on, or the default when it names none.
    /// </summary>
    public static Choice Of(string? id) => Known(id) ?? Default;

    /// <summary>
    /// The width and height the video of a game drawn at the given width and height is recorded at: fitted inside the
    /// chosen box, the proportion kept, and rounded down to a multiple of two in each dimension so the file is one a
    /// hardware encoder will take. A game no larger than the box is left at its own size.
    /// </summary>
    public static (int Width, int Height) FitWithin(int width, int height, int maxWidth, int maxHeight)
    {
        if (width <= maxWidth && height <= maxHeight)
        {
            return (width & ~1, height & ~1);
        }

        var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);

        return ((int)(width * scale) & ~1, (int)(height * scale) & ~1);
    }

    /// <summary>
    /// The dimensions the video is recorded at, given the dimensions the game is drawn at and the chosen cap.
    /// </summary>
    public static (int Width, int Height) Recorded(int width, int height, Choice choice) =>
        FitWithin(width, height, choice.Width, choice.Height);

    /// <summary>
    /// The bitrate a recording of the given width and height is given: 1080p's when it is no larger than 1080p,
    /// 1440p's when it is no larger than 1440p, and 4K's above that.
    /// </summary>
    public static uint Bitrate(int width, int height)
    {
        if (width <= P1080.Width && height <= P1080.Height)
        {
            return Bitrate1080;
        }

        return width <= P1440.Width && height <= P1440.Height ? Bitrate1440 : Bitrate4K;
    }

    /// <summary>
    /// The bitrate a recording at the chosen resolution is given.
    /// </summary>
    public static uint Bitrate(Choice choice) => Bitrate(choice.Width, choice.Height);

    /// <summary>
    /// How many bytes a stretch of time comes to at a bitrate: the bitrate, bits a second, put to time and divided by
    /// eight, to bytes. Every size figure is this one arithmetic, so they cannot disagree about which is larger.
    /// </summary>
    public static long Bytes(uint bitrate, double seconds) =>
        (long)Math.Round(bitrate / 8.0 * Math.Max(0, seconds));

    /// <summary>
    /// A size in bytes, in the terms a driver reads a disc's capacity in: gigabytes above a gigabyte and megabytes
    /// below one, a gigabyte being the 1,000,000,000 bytes a disc's capacity is advertised in. Never shown below a
    /// megabyte - "0 MB" would read as though nothing were there.
    /// </summary>
    public static string SizeText(long bytes) =>
        bytes >= 1_000_000_000
            ? (bytes / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
            : Math.Max(1, Math.Round(bytes / 1e6)).ToString("0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// What five minutes of video at the given resolution is in disc, in the terms a driver reads a disc's capacity in.
    /// </summary>
    public static string FiveMinutes(Choice choice) => SizeText(Bytes(Bitrate(choice), 300));

    /// <summary>
    /// How many seconds of video at the given resolution come to the upload size limit. Exactly, from the limit and
    /// the bitrate, so the figure the limit resolves to and the size a resolution is checked against are the same number.
    /// </summary>
    public static double SecondsToUploadLimit(Choice choice) =>
        UploadLimitBytes / (Bitrate(choice) / 8.0);

    /// <summary>
    /// A span of time to the half minute, as a driver reads one - "2 and a half minutes", "1 minute", "half a minute".
    /// Half a minute or less reads as half a minute.
    /// </summary>
    public static string MinutesText(double seconds)
    {
        var halves = (int)Math.Round(Math.Max(0, seconds) / 30.0, MidpointRounding.AwayFromZero);

        if (halves <= 1)
        {
            return "half a minute";
        }

        var whole = halves / 2;
        var minutes = whole == 1 ? "1 minute" : $"{whole} minutes";

        return halves % 2 == 0 ? minutes : $"{whole} and a half minutes";
    }

    /// <summary>
    /// The line that tells the driver how large a video may be to be uploaded, and how long a stage that comes to at
    /// 1440p and at 4K. All from UploadLimitBytes and the bitrates, so it cannot disagree with what the upload does
    /// when a video is too large.
    /// </summary>
    public static string UploadLine() =>
        $"Videos over {UploadLimitBytes / (1024 * 1024)} MB are not uploaded. At {P1440.Name} that is a stage longer than "
        + $"about {MinutesText(SecondsToUploadLimit(P1440))}; at {P4K.Name}, about {MinutesText(SecondsToUploadLimit(P4K))}.";

    /// <summary>
    /// The line the driver is given when their last stage was recorded at a smaller resolution than the setting chose,
    /// because their graphics card could not make a file that size.
    /// </summary>
    public static string FellBackLine(Choice chosen) =>
        $"Your last stage could not be recorded at the chosen video resolution ({chosen.Name}), so {P1080.Name} was used.";

    /// <summary>
    /// The line the driver is given when a resolution is refused because this PC's graphics card cannot record at it:
    /// which resolution, what size it is, and the one the setting stays at.
    /// </summary>
    public static string Refused(Choice wanted, Choice stays) =>
        $"This PC's graphics card cannot record video at {wanted.Name} ({wanted.Width} by {wanted.Height}), so Video "
        + $"resolution stays at {stays.Name}.";

    /// <summary>
    /// One resolution the driver can choose: its id as the setting stores it, its label, and the box the video is
    /// fitted inside.
    /// </summary>
    public sealed record Choice(string Id, string Name, int Width, int Height);

    public static readonly Choice P1080 = new("1080p", "1080p", 1920, 1080);
    public static readonly Choice P1440 = new("1440p", "1440p", 2560, 1440);
    public static readonly Choice P4K = new("4k", "4K", 3840, 2160);

    /// <summary>
    /// The resolutions the list offers, in the order they are offered. The first is the default.
    /// </summary>
    public static readonly IReadOnlyList<Choice> Choices = [P1080, P1440, P4K];

    /// <summary>
    /// What one video resolution request was decided: whether it was accepted, the choice that stands afterwards, and
    /// the line the driver is given when it was refused.
    /// </summary>
    public sealed record Answer(bool Ok, Choice Choice, string Error = null);

    /// <summary>
    /// Rules on a request to change the video resolution. Refused when the request names no known resolution, or while a
    /// stage is running, so a stage is never recorded at two resolutions. The resolution already in force and 1080p are
    /// accepted without asking; any other is accepted only if this PC can record at it, and refused with why otherwise.
    /// </summary>
    public static Answer Choose(
        string current,
        string asked,
        bool stageInProgress,
        Func<Choice, bool> canRecord)
    {
        var standing = Of(current);
        var chosen = Known(asked);

        if (chosen is null)
        {
            return new Answer(false, standing, "Choose 1080p, 1440p or 4K.");
        }

        if (stageInProgress)
        {
            return new Answer(false, standing, DuringStage);
        }

        if (chosen == standing)
        {
            return new Answer(true, standing);
        }

        return chosen == P1080 || canRecord(chosen) ? new Answer(true, chosen) : new Answer(false, standing, Refused(chosen, standing));
    }
}

/// <summary>
/// One way of recording a stage: the size, frame rate and bitrate of the video, whether the graphics card encodes it,
/// and whether it is the recording at the driver's chosen resolution.
/// </summary>
public sealed record VideoAttempt(int Width, int Height, int FrameRate, uint Bitrate, bool Hardware, bool Chosen = false);

public static class RecordingPlan
{
    /// <summary>
    /// The ways to record a stage of a game of this size, in the order they are to be tried: the chosen resolution when
    /// it records at a different size from 1080p, the 1080p hardware recording always, and the software recording at
    /// 30 frames a second always - at the 1080p size on a processor with room to spare, and at 720p otherwise.
    /// </summary>
    public static IReadOnlyList<VideoAttempt> For(int gameWidth, int gameHeight, VideoSizes.Choice choice, bool roomyProcessor)
    {
        var one080 = VideoSizes.Recorded(gameWidth, gameHeight, VideoSizes.P1080);
        var chosen = VideoSizes.Recorded(gameWidth, gameHeight, choice);

        // When the chosen resolution records at the 1080p size, the 1080p recording is not tried twice.
        var plan = new List<VideoAttempt>(3);

        if (chosen != one080)
        {
            plan.Add(new VideoAttempt(chosen.Width, chosen.Height, VideoSizes.FrameRate, VideoSizes.Bitrate(chosen.Width, chosen.Height), true, true));
        }

        plan.Add(new VideoAttempt(one080.Width, one080.Height, VideoSizes.FrameRate, VideoSizes.Bitrate1080, true));

        var software = roomyProcessor ? one080 : VideoSizes.FitWithin(gameWidth, gameHeight, 1280, 720);

        plan.Add(new VideoAttempt(software.Width, software.Height, VideoSizes.SoftwareFrameRate, VideoSizes.Bitrate1080, false));

        return plan;
    }

    /// <summary>
    /// Whether the stage was recorded at a smaller resolution than the driver chose: the plan began with the chosen
    /// recording and a later attempt was the one that succeeded. A plan with no chosen recording never falls back.
    /// </summary>
    public static bool FellBack(IReadOnlyList<VideoAttempt> plan, int index) =>
        index > 0 && plan.Count > 0 && plan[0].Chosen;

    /// <summary>
    /// Run each attempt in turn until one succeeds, as judged by the caller. Returns the index of the attempt that
    /// succeeded, or -1 if all of them failed or the caller asked to stop after a failed one.
    /// </summary>
    public static async Task<int> RunAsync(
        IReadOnlyList<VideoAttempt> plan,
        Func<VideoAttempt, int, Task<bool>> encode,
        Func<bool>? stopping = null)
    {
        for (var i = 0; i < plan.Count; i++)
        {
            if (await encode(plan[i], i))
            {
                return i;
            }

            if (stopping?.Invoke() == true)
            {
                return -1;
            }
        }

        return -1;
    }
}
