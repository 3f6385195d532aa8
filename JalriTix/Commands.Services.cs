/*
 * Handles the commands that reach beyond the stored runs: crash reports, the survey, profile
 * statistics, update checks, changelogs, knowledge articles and notes, and spelling. Each handler
 * reads its subcommand word and works on a store or setting held by _app. Where a server is
 * involved, it checks _app.Options.Server first and returns a hint when none is set, then blocks
 * on the async call for its result. Setting changes are saved through _app.SaveSettings before any
 * sending or checking.
 */
using System.Text;
using JalriTix.Core.Knowledge;
using JalriTix.Core.Online;
using JalriTix.Core.Survey;
using JalriTix.Core.Text;
using JalriTix.Core.Versioning;

namespace JalriTix;

// Crash reports, the survey, profile stats, updates, the knowledge base and spelling.
public sealed partial class Commands
{
    private IEnumerable<(string, string, string, Func<string[], string>)> ServiceCommands() =>
    [
        ("crash", "crash [list|show <id>|approve <id> [note]|send|delete <id>]", "crash reports kept on this PC", Crash),
        ("survey", "survey [questions|answer <key>=<option,...>... [keep]|not-now|send|delete]", "the short survey", Survey),
        ("profile-stats", "profile-stats [on|off|send]", "your stage statistics on your online profile", ProfileStats),
        ("update", "update [channel <stable|staging>]", "check for a newer version", Update),
        ("changelog", "changelog [channel]", "what changed in the channel's releases", Changelog),
        ("knowledge", "knowledge [list|show <id>|note <title> <text>|delete <id>]", "articles and your own notes", Knowledge),
        ("spelling", "spelling [british|american|auto|<text>]", "British or American spelling", Spelling),
    ];

    private string Crash(string[] a)
    {
        var store = _app.Crashes;
        // With no word, the reports are listed.
        switch (Opt(a, 1) ?? "list")
        {
            case "list":
                var all = store.List();
                return all.Count == 0 ? "No crash reports." : string.Join(Environment.NewLine,
                    all.Select(e => $"{e.Report.Id}  {e.Report.Time}  {e.Report.Message}" + (e.SendApproved ? "  (approved)" : "")));
            case "show":
                return store.Get(Arg(a, 2, "report id")) is { } entry ? entry.Report.ToText(entry.Note, entry.Email) : "No such report.";
            case "approve":
                var id = Arg(a, 2, "report id");
                if (store.Get(id) is null) return "No such report.";
                // Only this id is approved, with a note taken from the rest of the words from
                // index 3 when there are any, or an empty note otherwise.
                store.Approve([id], Opt(a, 3) is null ? "" : Rest(a, 3, "note"), "");
                return "Approved: it is sent with crash send.";
            case "send":
                // Only approved reports are sent, and the reply gives how many were sent against
                // how many were approved.
                var ids = store.List().Where(e => e.SendApproved).Select(e => e.Report.Id).ToList();
                if (_app.Options.Server is null) return "No server is set: start with --server <url>.";
                var sent = _app.CrashSender.SendAsync(ids).GetAwaiter().GetResult();
                return $"Sent {sent} of {ids.Count} approved reports.";
            case "delete":
                return store.Delete(Arg(a, 2, "report id")) ? "Deleted." : "No such report.";
        }
        return "crash takes list, show, approve, send or delete.";
    }

    private string Survey(string[] a)
    {
        // The survey state lives in a store in the data folder and is changed through functions
        // applied to its value.
        var store = SurveyStore.InDataFolder(_app.Options.DataFolder);
        switch (Opt(a, 1))
        {
            case null:
                var s = store.Value;
                return $"Survey: {(s.Saved ? "answered" : "not answered")}, sending {s.Pending.ToString().ToLowerInvariant()} pending.";
            case "questions":
                return string.Join(Environment.NewLine, SurveyOptions.Questions.Select(q =>
                    $"{q.Key}: {q.Label} ({(q.Many ? "any of" : "one of")} {string.Join(", ", q.Options.Select(o => o.Id))})"));
            case "answer":
                var answers = new SurveyAnswers();
                // Only words containing "=" are read, split at the first "=". List answers split
                // on commas with empty items dropped, so "games=a,,b" gives [a, b], while single
                // answers keep the whole text.
                foreach (var pair in a.Skip(2).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)))
                {
                    var list = pair[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Each key replaces one field of the answers through a with-expression, and an
                    // unknown key throws with a pointer to survey questions.
                    answers = pair[0] switch
                    {
                        "games" => answers with { Games = list },
                        "other" => answers with { OtherGame = pair[1] },
                        "controls" => answers with { Controls = pair[1] },
                        "screens" => answers with { Screens = list },
                        "experience" => answers with { Experience = pair[1] },
                        _ => throw new ArgumentException($"No question '{pair[0]}': type survey questions."),
                    };
                }
                // A "keep" word anywhere among the arguments saves the answers without sending
                // them.
                var send = !a.Contains("keep");
                var state = store.Update(st => SurveyRules.Save(st, answers, send));
                // With keep, the reply also says when the saved state is pending deletion.
                return send ? SendSurvey() : $"Kept on this PC{(state.Pending == SurveyPending.Delete ? "; the sent answers are deleted on send" : "")}.";
            case "not-now":
                store.Update(st => SurveyRules.NotNow(st, DateTime.UtcNow));
                return "Not now.";
            case "send":
                return SendSurvey();
            case "delete":
                // Delete saves the current answers with send set to false and then runs the send
                // step.
                store.Update(st => SurveyRules.Save(st, st.Answers, false));
                return SendSurvey();
        }
        return "survey takes questions, answer, send or delete.";

        // Shared by answer, send and delete. SurveySender works on the same store with the
        // server's send and delete calls and the stage-in-progress check.
        string SendSurvey()
        {
            if (_app.Options.Server is null) return "Saved. No server is set: start with --server <url> to send.";
            var done = new SurveySender(store, _app.Server.SendSurvey, _app.Server.DeleteSurvey, () => _app.StageInProgress)
                .SendAsync().GetAwaiter().GetResult();
            // A false result means the server did not take the request.
            return done ? $"Done: {store.Value.Pending.ToString().ToLowerInvariant()} pending." : "The server did not take it; it is tried again later.";
        }
    }

    private string ProfileStats(string[] a)
    {
        var sender = _app.ProfileStatsSender;
        switch (Opt(a, 1))
        {
            // On and off both mark the question as answered and tell the sender, while send
            // changes no setting before the step.
            case "on": _app.Settings.ProfileStats = _app.Settings.ProfileStatsAnswered = true; sender.TurnedOn(); break;
            case "off": (_app.Settings.ProfileStats, _app.Settings.ProfileStatsAnswered) = (false, true); sender.TurnedOff(); break;
            case "send": break;
            case null:
                // With no word, the handler shows the state without saving or sending.
                return $"Profile stats {(_app.Settings.ProfileStats ? "on" : "off")}, last sent {_app.ProfileStatsSender.State.LastSentUtc?.ToString("u") ?? "never"}.";
            default: return "profile-stats takes on, off or send.";
        }
        _app.SaveSettings();
        if (_app.Options.Server is null) return "No server is set: start with --server <url>.";
        // The step runs with the current setting, and the replies below read its result as sent or
        // removed, or as nothing to send or removal still to come.
        var done = sender.StepAsync(_app.Settings.ProfileStats).GetAwaiter().GetResult();
        return done ? (_app.Settings.ProfileStats ? "Sent." : "Removed from your profile.")
            : _app.Settings.ProfileStats ? "Nothing new to send." : "Turned off: the removal is sent shortly.";
    }

    private string Update(string[] a)
    {
        if (Opt(a, 1) == "channel")
        {
            // An unknown channel throws before any setting changes, and a known one is saved
            // before the check runs.
            var channel = ReleaseChannels.Known(Arg(a, 2, "channel")) ?? throw new ArgumentException("The channels are stable and staging.");
            _app.Settings.Channel = channel;
            _app.SaveSettings();
        }
        return _app.CheckForUpdate().GetAwaiter().GetResult();
    }

    private string Changelog(string[] a)
    {
        // Without a word, the channel from settings is used.
        var channel = Opt(a, 1) ?? _app.Settings.Channel;
        if (_app.Options.Server is null) return "No server is set: start with --server <url>.";
        var log = ChannelChangelog.FromJson(_app.Server.Changelog(channel, CancellationToken.None).GetAwaiter().GetResult());
        if (log is null) return $"No changelog for {channel}.";
        var text = new StringBuilder();
        foreach (var v in log.Versions)
            text.Append("## ").Append(v.Version).AppendLine(v.Date.Length > 0 ? " - " + v.Date : "").AppendLine(v.ToMarkdown());
        return text.ToString().TrimEnd();
    }

    private string Knowledge(string[] a)
    {
        var kb = _app.Knowledge;
        switch (Opt(a, 1) ?? "list")
        {
            case "list":
                var all = kb.List();
                return all.Count == 0 ? "No articles or notes yet." : string.Join(Environment.NewLine, all.Select(x => $"{x.Id}  {x.Category}: {x.Title}"));
            case "show":
                // An unknown id throws an InvalidOperationException.
                var article = kb.Get(Arg(a, 2, "article id")) ?? throw new InvalidOperationException("No such article.");
                var figures = Path.Combine(App.ArticlesFolder, "figures");
                // Output is the title, the body, then one line per figure the body refers to,
                // giving its SVG path or saying it is missing or not a safe SVG when Load returns
                // null.
                return string.Join(Environment.NewLine, KnowledgeFigures.ReferencedIn(article.Body).Select(name =>
                        $"Figure {name}: " + (KnowledgeFigures.Load(figures, name) is null ? "missing, or not a safe SVG" : Path.Combine(figures, name + ".svg")))
                    .Prepend(article.Body).Prepend(article.Title));
            case "note":
                // A note is saved with a null id under "My notes", with the title word and the
                // rest of the words from index 3 as its text.
                var note = kb.SaveNote(null, Arg(a, 2, "title"), "My notes", "", null, Rest(a, 3, "text"));
                return $"Saved note {note.Id}.";
            case "delete":
                return kb.DeleteNote(Arg(a, 2, "note id")) ? "Deleted." : "Only your own notes can be deleted.";
        }
        return "knowledge takes list, show, note or delete.";
    }

    private string Spelling(string[] a)
    {
        // With no word, the current setting is shown.
        if (a.Length < 2)
            return $"Spelling: {Core.Text.Spelling.Name(Core.Text.Spelling.British)}.";
        // A single known choice sets the global Spelling.British from that choice and the current
        // region's two-letter code. Any other input, or more than one word, goes to Spelling.Show
        // as text.
        if (Core.Text.Spelling.Known(a[1]) is { } choice && a.Length == 2)
        {
            Core.Text.Spelling.British = Core.Text.Spelling.ResolveBritish(choice, System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
            return $"Spelling: {Core.Text.Spelling.Name(Core.Text.Spelling.British)}.";
        }
        return Core.Text.Spelling.Show(Rest(a, 1, "text"));
    }
}
