using System.Collections.Concurrent;

namespace AlneRio.Shell;

/// <summary>
/// A message loop on the calling thread, for a run without the GUI's platform loop: <see cref="Run"/> runs
/// an async body there, and what is posted (the body's continuations among it) runs there too, one at a time.
/// </summary>
public sealed class SingleThreadLoop : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();

    public void Post(Action action) => _queue.Add(action);

    /// <summary>Runs <paramref name="body"/>, pumping posted work until its task ends; its exception is rethrown here.</summary>
    public void Run(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        // Installed before the body starts so its awaits resume on this loop.
        SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
        try
        {
            var task = body();
            // Without this post, Take could block forever once the body completes on another
            // thread with nothing queued.
            var wake = task.ContinueWith(_ => Post(() => { }), TaskScheduler.Default);   // wakes the loop when the body ends
            while (!task.IsCompleted)
                _queue.Take()();
            // Waiting guarantees the wake's post is queued before the drain below.
            wake.Wait();
            // Runs whatever was posted before completion, including the wake no-op.
            while (_queue.TryTake(out var left))
                left();
            // Rethrows the body's own exception, not an AggregateException.
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    public void Dispose() => _queue.Dispose();

    private sealed class LoopContext(SingleThreadLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => loop.Post(() => callback(state));

        /// <summary>
        /// Returning this keeps every copy posting into the same loop.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
