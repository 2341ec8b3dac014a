/*
 * Limits concurrent sends per team with one lazily created semaphore per team, each allowing up to
 * the configured count (four by default). Acquiring waits for a free slot and returns a handle
 * whose disposal gives that slot back exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Singular.Contracts;

namespace Singular.Core.Coordination;

public sealed class FreeForAllTurnPolicy : ITurnPolicy, IDisposable
{
    public const int DefaultMaxConcurrentSends = 4;

    private readonly int _maxConcurrent;
    private readonly ConcurrentDictionary<TeamId, SemaphoreSlim> _gates = new();

    public FreeForAllTurnPolicy(int maxConcurrentSends = DefaultMaxConcurrentSends)
    {
        _maxConcurrent = maxConcurrentSends;
    }

    public async Task<IDisposable> AcquireSendSlotAsync(TeamId team, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(team, _ => new SemaphoreSlim(_maxConcurrent, _maxConcurrent));
        // A cancelled wait throws before any slot is taken, so no handle exists to dispose.
        await gate.WaitAsync(ct);
        return new Releaser(gate);
    }

    public void Dispose()
    {
        foreach (var gate in _gates.Values)
        {
            gate.Dispose();
        }
        _gates.Clear();
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        private int _released;

        public Releaser(SemaphoreSlim gate) => _gate = gate;

        public void Dispose()
        {
            // Exchange turns repeated Dispose calls into a single Release, so the count never
            // rises past its maximum, where SemaphoreSlim would throw.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _gate.Release();
            }
        }
    }
}
