// Stand-in for Windows speech (System.Speech), which Mono lacks: see System.Speech.csproj.

namespace System.Speech;

/// <summary>
/// Raises the events of a synthesiser or recogniser as Windows speech does: through the
/// SynchronizationContext current when the object was created (the UI thread of a form), or, with
/// none, on a thread-pool thread, one event after the other in the order they were posted.
/// </summary>
internal sealed class SpeechEventDispatcher
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Queue<Action> _pending = new();
    private bool _draining;

    public void Post(Action raise)
    {
        if (_context is not null)
        {
            _context.Post(state => ((Action)state!)(), raise);
            return;
        }
        lock (_pending)
        {
            _pending.Enqueue(raise);
            if (_draining) return;
            _draining = true;
        }
        ThreadPool.QueueUserWorkItem(_ => Drain());
    }

    private void Drain()
    {
        while (true)
        {
            Action next;
            lock (_pending)
            {
                if (_pending.Count == 0)
                {
                    _draining = false;
                    return;
                }
                next = _pending.Dequeue();
            }
            // As with the real engine, an exception thrown by a handler on a thread-pool thread
            // is not caught here.
            next();
        }
    }
}
