using System.Collections.Concurrent;

namespace MineTec.Tests;

/// <summary>
/// Runs a test body on one thread that works through posted callbacks in order, as the program's
/// UI thread does, so the view model's awaits, its config watcher and its async void handlers take
/// turns instead of racing.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback callback, object? state)
    {
        // A watcher may still post after the test ended; that work is dropped.
        try { _queue.Add((callback, state)); }
        catch (InvalidOperationException) { }
    }

    public static void Run(Func<Task> body)
    {
        var previous = Current;
        var context = new UiThread();
        SetSynchronizationContext(context);
        try
        {
            var task = body();
            task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
                callback(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }

    /// <summary>Lets queued work run until the condition holds (async void work has no task).</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10000) throw new TimeoutException("The condition did not hold within 10 s.");
            await Task.Delay(20);
        }
    }
}
