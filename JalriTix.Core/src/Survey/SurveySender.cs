namespace JalriTix.Core.Survey;

/// <summary>Sends what the store says is owed: the answers, or the deletion of this install's record.
///
/// Only one send at a time, and each revision is tried once per process. While a stage is in progress
/// the send waits. The outcome is recorded only if the state has not changed since the send began.</summary>
public sealed class SurveySender
{
    readonly SurveyStore _store;
    readonly Func<SurveyState, CancellationToken, Task<bool>> _sendAnswers;
    readonly Func<string, CancellationToken, Task<bool>> _delete;
    readonly Func<bool> _stageInProgress;
    readonly HashSet<int> _tried = [];
    readonly SemaphoreSlim _one = new(1, 1);

    public SurveySender(SurveyStore store, Func<SurveyState, CancellationToken, Task<bool>> sendAnswers,
        Func<string, CancellationToken, Task<bool>> delete, Func<bool> stageInProgress,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        _store = store;
        _sendAnswers = sendAnswers;
        _delete = delete;
        _stageInProgress = stageInProgress;
        _wait = wait ?? Task.Delay;
    }

    readonly Func<TimeSpan, CancellationToken, Task> _wait;

    public static readonly TimeSpan StageWait = TimeSpan.FromSeconds(15);

    public async Task<bool> SendAsync(CancellationToken cancel = default)
    {
        await _one.WaitAsync(cancel);
        try
        {
            for (;;)
            {
                while (_stageInProgress())
                    await _wait(StageWait, cancel);

                var s = _store.Value;
                if (s.Pending == SurveyPending.None || s.InstallId is null)
                    return true;
                if (!_tried.Add(s.Revision))
                    return false;

                bool done;
                try
                {
                    done = s.Pending == SurveyPending.Delete
                        ? await _delete(s.InstallId, cancel)
                        : await _sendAnswers(s, cancel);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
                {
                    // A request that could not be completed is a failure, whatever the cause was.
                    done = false;
                }

                _store.Update(now => now.Revision == s.Revision
                    ? (done ? now with { Pending = SurveyPending.None, Failures = 0 } : SurveyRules.Failed(now))
                    : now);
                if (!done)
                    return false;
            }
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>What is sent: the anonymous install id, the app version and the cleaned answers.</summary>
    public static object Body(SurveyState s, string appVersion)
    {
        var a = s.Answers.Clean();
        return new
        {
            install = s.InstallId,
            version = appVersion,
            games = a.Games,
            other = a.OtherGame,
            controls = a.Controls,
            screens = a.Screens,
            experience = a.Experience
        };
    }
}
