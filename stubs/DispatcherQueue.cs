// Stand-in for Microsoft.UI.Dispatching.DispatcherQueue of the Windows App SDK, whose real one needs
// Windows. It lets the services compile and run on Linux for the tests: only the members they call.
// Each thread's queue runs its callbacks one at a time, in order, on a thread of its own, the way
// the window's UI thread runs them.
using System.Collections.Concurrent;

namespace Microsoft.UI.Dispatching;

public delegate void DispatcherQueueHandler();

public sealed class DispatcherQueue
{
    [ThreadStatic] private static DispatcherQueue? _current;
    private readonly BlockingCollection<DispatcherQueueHandler> _callbacks = new();

    private DispatcherQueue()
    {
        var thread = new Thread(() =>
        {
            foreach (var callback in _callbacks.GetConsumingEnumerable())
                callback();
        }) { IsBackground = true, Name = "DispatcherQueue" };
        thread.Start();
    }

    public static DispatcherQueue GetForCurrentThread() => _current ??= new DispatcherQueue();

    public bool TryEnqueue(DispatcherQueueHandler callback)
    {
        _callbacks.Add(callback);
        return true;
    }
}
