/*
 * Runs queued delegates one at a time on a single background thread, in the order they were added,
 * and returns each outcome as a task. Run wraps the work so that its return value or exception
 * completes the task, and Dispose stops new work and waits briefly for the queue to drain.
 */
using System.Collections.Concurrent;
using PhoneControl.Service.Logging;
using PhoneControl.Service.Server;

namespace PhoneControl.Service.Modules;

/// <summary>One dedicated background thread that runs queued work in order.</summary>
public sealed class ComWorker : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly FileLogger _log;
    private readonly string _name;

    public ComWorker(string name, FileLogger log)
    {
        _name = name;
        _log = log;
        _thread = new Thread(() =>
        {
            foreach (var work in _queue.GetConsumingEnumerable())
                work();
        }) { Name = name, IsBackground = true };
        _thread.Start();
    }

    public Task Run(Action work) => Run<object?>(() => { work(); return null; });

    public Task<T> Run<T>(Func<T> work)
    {
        // Continuations run asynchronously, so an awaiting caller does not resume on the worker
        // thread and hold up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                try { tcs.SetResult(work()); }
                catch (Exception ex)
                {
                    // A ProtocolException is an expected request error that the router answers, so
                    // only other failures are logged; every failure still faults the task.
                    if (ex is not ProtocolException)
                        _log.Warn($"{_name}: {ex.Message}");
                    tcs.SetException(ex);
                }
            });
        }
        catch (InvalidOperationException) { tcs.SetCanceled(); } // disposed
        return tcs.Task;
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(3));
    }
}
