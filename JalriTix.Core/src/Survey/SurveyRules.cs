using System.Security.Cryptography;

namespace JalriTix.Core.Survey;

/// <summary>Where the survey appears and what saving and failing do. No file, no network and no window,
/// so that the rules can be tested with a clock the test sets.</summary>
public static class SurveyRules
{
    public const int MaxFailures = 3;
    public static readonly TimeSpan NotNowWait = TimeSpan.FromDays(7);

    /// <summary>True when the survey should still appear: never once saved, always before any "not now",
    /// after one "not now" only when a week has passed, and never after a second.</summary>
    public static bool CardShown(SurveyState s, DateTime nowUtc)
    {
        if (s.Saved)
            return false;
        if (s.NotNow == 0)
            return true;
        return s.NotNow == 1 && s.NotNowUtc is { } last && nowUtc - last >= NotNowWait;
    }

    /// <summary>Counts one "not now" while the card is shown. Nothing is sent.</summary>
    public static SurveyState NotNow(SurveyState s, DateTime nowUtc)
    {
        if (!CardShown(s, nowUtc))
            return s;
        return s with { NotNow = s.NotNow + 1, NotNowUtc = nowUtc };
    }

    /// <summary>Store the cleaned answers. Sending marks them as owed under an install id, made here if
    /// there is none yet. Declining after answers were sent, or while a deletion is owed, marks the
    /// install's record for deletion.</summary>
    public static SurveyState Save(SurveyState s, SurveyAnswers answers, bool send, Func<string>? newId = null)
    {
        var clean = answers.Clean();
        if (send)
        {
            return s with
            {
                Answers = clean,
                Saved = true,
                Send = true,
                InstallId = s.InstallId ?? (newId ?? NewInstallId)(),
                Pending = SurveyPending.Answers,
                Revision = s.Revision + 1,
                Failures = 0
            };
        }
        var pending = s.InstallId is not null && (s.Send || s.Pending == SurveyPending.Delete)
            ? SurveyPending.Delete : SurveyPending.None;
        var changed = pending != s.Pending;
        return s with
        {
            Answers = clean,
            Saved = true,
            Send = false,
            Pending = pending,
            Revision = changed ? s.Revision + 1 : s.Revision,
            Failures = changed ? 0 : s.Failures
        };
    }

    /// <summary>Counts one failure, and gives up on sending the answers after <see cref="MaxFailures"/>.
    /// A pending deletion is kept however often it fails.</summary>
    public static SurveyState Failed(SurveyState s)
    {
        var n = s.Failures + 1;
        if (s.Pending == SurveyPending.Answers && n >= MaxFailures)
            return s with { Pending = SurveyPending.None, Failures = 0 };
        return s with { Failures = n };
    }

    public static string NewInstallId()
    {
        // 32 hex digits: an anonymous number which links no two systems.
        return RandomNumberGenerator.GetHexString(32, lowercase: true);
    }
}
