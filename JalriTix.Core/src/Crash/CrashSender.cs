using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalriTix.Core.Crash;

// Send what was approved, once per session. A report that isn't sent stays on disk
// and comes round again in a later session.
public sealed class CrashSender
{
    // How long to wait between checks while a stage is being driven.
    public static readonly TimeSpan StageWait = TimeSpan.FromSeconds(15);

    private readonly CrashStore _store;
    private readonly Func<CrashEntry, CancellationToken, Task<bool>> _post;
    private readonly Func<bool> _stageInProgress;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    private readonly HashSet<string> _triedThisSession = [];
    private readonly SemaphoreSlim _one = new(1, 1);

    public CrashSender(CrashStore store, Func<CrashEntry, CancellationToken, Task<bool>> post,
        Func<bool> stageInProgress, Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        _store = store;
        _post = post;
        _stageInProgress = stageInProgress;
        _wait = wait ?? Task.Delay;
    }

    // Returns how many went. Per report:
    //   success                  -> deleted
    //   failure, or the post threw -> kept, and the try is counted
    //   tries reaches 3          -> deleted
    //   not approved, or already tried this session -> skipped
    public async Task<int> SendAsync(IEnumerable<string> ids, CancellationToken cancel = default)
    {
        var sent = 0;
        foreach (var id in ids.ToList())
        {
            // Nothing goes while a stage is being driven.
            while (_stageInProgress())
                await _wait(StageWait, cancel);

            await _one.WaitAsync(cancel);
            try
            {
                var e = _store.Get(id);
                if (e is null || !e.SendApproved)
                    continue;

                // One attempt per report per session.
                lock (_triedThisSession)
                    if (!_triedThisSession.Add(id))
                        continue;

                bool ok;
                try { ok = await _post(e, cancel); }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested) { ok = false; }
                if (ok) { _store.Delete(id); sent++; }
                else _store.RecordFailure(id);
            }
            finally { _one.Release(); }
        }
        return sent;
    }
}
