namespace Singular.Host.Hub;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///   A link's outbox: the facts a node has told the Hub, capped at
///   <see cref="Capacity"/> pushes and dropped oldest-first past it. A push stays
///   queued for <see cref="ResendWindow"/> after it reached the wire, so a Hub that lost
///   its half of the outbox is replayed what it was recently sent; past that window it is evicted.
///
///   Shields the domain from the link: the runtime connects, reconnects and replays
///   freely and the session domain behind <see cref="_subscription"/> stays untouched, because
///   nothing it has emitted is lost — it waits here instead. A push not yet on the wire and one the
///   Hub has not yet acknowledged are the same thing to everything above.
///
///   The queue is the surface the persistence decision acts behind: it is in memory
///   today, and when state survival is judged worth storing it can be stored without
///   the protocol above it changing — the Hub already treats a node that lost its outbox exactly like
///   one that lost its connection.
/// </summary>
/// <typeparam name="T">The push shape this outbox carries.</typeparam>
public class HubOutbox<T> : IDisposable
    where T : class
{
    /// <summary>The outbox's default capacity.</summary>
    public const int DefaultCapacity = 5000;

    private readonly TimeProvider _clock;
    private readonly IDisposable _subscription;
    private readonly object _gate = new();
    private readonly LinkedList<Entry> _entries = new();
    private readonly SemaphoreSlim _pump = new(1, 1);
    private Func<T, Task>? _send;

    public HubOutbox(
        Func<Func<T, Task>, IDisposable> subscribe, int capacity = DefaultCapacity,
        TimeProvider? clock = null)
    {
        Capacity = capacity;
        _clock = clock ?? TimeProvider.System;
        // Subscribing comes last because the source may push straight away, and Trim needs
        // Capacity and the clock already set.
        _subscription = subscribe(EnqueueAsync);
    }

    /// <summary>The configured capacity — the ceiling past which the oldest push is dropped.</summary>
    public int Capacity { get; }

    /// <summary>How many pushes have been dropped past <see cref="Capacity"/>.</summary>
    public long Dropped { get; private set; }

    /// <summary>How many pushes are queued but not yet on the wire.</summary>
    public int Pending
    {
        // This is a linear count under the lock.
        get { lock (_gate) return _entries.Count(e => e.SentAt is null); }
    }

    private Task EnqueueAsync(T push)
    {
        lock (_gate)
        {
            _entries.AddLast(new Entry(push));
            // With a capacity of zero or less, every push is dropped and counted on arrival.
            Trim();
        }

        // This runs outside the lock because it awaits. With no wire attached it returns at once.
        // Send failures are swallowed, so a producer never sees a broken link.
        return PumpAsync();
    }

    /// <summary>
    ///   Connects the outbox to a wire and pumps every push until the wire goes —
    ///   resending any push that reached the wire within <see cref="ResendWindow"/>.
    ///   Disposing the returned handle leaves the outbox intact, which is precisely what makes a
    ///   reconnect event-free above this type.
    /// </summary>
    public async Task<IDisposable> AttachAsync(Func<T, Task> send)
    {
        lock (_gate)
        {
            // A push sent within the window is resent: the Hub may have lost it with its half of
            // the conversation.
            var cutoff = _clock.GetUtcNow() - ResendWindow;
            // For example, attaching at t=100 s with a 60 s window makes pushes sent at t≥40 s
            // pending again. Older sent pushes stay sent and are not resent.
            foreach (var e in _entries)
                if (e.SentAt is { } sent && sent >= cutoff)
                    e.SentAt = null;
            _send = send;
        }

        await PumpAsync();
        // The handle captures this send, so disposing a stale handle cannot detach a newer wire.
        return new Detach(this, send);
    }

    private async Task PumpAsync()
    {
        // Only one pump runs at a time, so pushes go out in queue order and one at a time.
        await _pump.WaitAsync();
        try
        {
            while (true)
            {
                Entry? next;
                Func<T, Task>? send;
                lock (_gate)
                {
                    send = _send;
                    // The wire and the next push are read together under the lock. The send itself
                    // runs outside the lock because it awaits.
                    next = send is null ? null : _entries.FirstOrDefault(e => e.SentAt is null);
                }

                if (next is null || send is null)
                    return;

                try
                {
                    await send(next.Push);
                }
                catch
                {
                    // The wire dropped mid-push: forget it, so nothing is evicted and nothing is
                    // reported to whoever is producing facts.
                    lock (_gate)
                        if (ReferenceEquals(_send, send))
                            _send = null;
                    // The push keeps SentAt null, so it is the first one sent on the next attach.
                    return;
                }

                lock (_gate)
                {
                    // The stamp starts this push's resend window.
                    next.SentAt = _clock.GetUtcNow();
                    Trim();
                }
            }
        }
        finally
        {
            // Releasing in finally keeps a failed send from blocking every later pump. An outbox
            // disposed during the send has nothing left to release.
            try { _pump.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    private void Trim()
    {
        static bool Acknowledged(LinkedListNode<Entry> n) => n.Value.SentAt is not null;

        var cutoff = _clock.GetUtcNow() - ResendWindow;
        // The next node is captured before removal. Sent pushes older than the window are evicted.
        for (var n = _entries.First; n is not null;)
        {
            var following = n.Next;
            if (n.Value.SentAt is { } sent && sent < cutoff)
                _entries.Remove(n);
            n = following;
        }

        // Past capacity the oldest entry goes, sent or not, but only unsent ones count as Dropped.
        while (_entries.Count > Capacity)
        {
            if (!Acknowledged(_entries.First!))
                Dropped++;             // a push the Hub had not yet seen, dropped
            _entries.RemoveFirst();
        }
    }

    public void Dispose()
    {
        // The subscription is ended first so no new push arrives after disposal.
        _subscription.Dispose();
        _pump.Dispose();
    }

    /// <summary>How long a push stays queued after it reached the wire.</summary>
    public static readonly TimeSpan ResendWindow = TimeSpan.FromSeconds(60);

    private sealed class Entry(T push)
    {
        public T Push { get; } = push;

        /// <summary>When the push reached the wire, or <see langword="null"/> while it is queued.</summary>
        public DateTimeOffset? SentAt { get; set; }
    }

    private sealed class Detach(HubOutbox<T> outbox, Func<T, Task> send) : IDisposable
    {
        public void Dispose()
        {
            lock (outbox._gate)
                if (ReferenceEquals(outbox._send, send))
                    outbox._send = null;
        }
    }
}
