/*
 * Keeps the same file from being submitted twice for one facility. The guard blocks a second
 * submission while one is running, and for a set window after one completes. TryBegin claims a key
 * built from the facility and the hash, and returns a Lease. Complete on the lease records the
 * completion time, and disposing the lease releases the running claim. ActivityTracker separately
 * counts scopes that have begun but not yet been disposed.
 */
using System.Collections.Concurrent;

namespace ECMessenger.Core.Services;

public sealed class DuplicateGuard
{
    /// <summary>
    /// Keys with a submission in flight. The byte value is unused, so the dictionary serves as a
    /// concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _running = new();
    /// <summary>
    /// Last completion time per key. Complete prunes entries older than the window.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _completed = new();
    private readonly TimeProvider _clock;
    private readonly TimeSpan _window;

    public DuplicateGuard(TimeProvider clock, TimeSpan window)
    {
        _clock = clock;
        _window = window;
    }

    public (Lease? Lease, string? Reason) TryBegin(string facilityId, string sha256, bool confirmed)
    {
        string key = facilityId + "|" + sha256;
        if (!_running.TryAdd(key, 0)) return (null, "This file is already being submitted.");
        // A confirmed caller skips only the recent-completion check, and the in-flight check above
        // still applies. On refusal, the claim just taken is released.
        if (!confirmed && _completed.TryGetValue(key, out var completed) && _clock.GetUtcNow() - completed < _window)
        {
            _running.TryRemove(key, out _);
            // Rounds down to whole minutes with a floor of one, so 30 seconds gives 1 and 150
            // seconds gives 2.
            int minutes = Math.Max(1, (int)(_clock.GetUtcNow() - completed).TotalMinutes);
            return (null, $"This exact file was submitted about {minutes} minute(s) ago.");
        }
        return (new Lease(this, key), null);
    }

    public sealed class Lease(DuplicateGuard owner, string key) : IDisposable
    {
        public void Complete()
        {
            owner._completed[key] = owner._clock.GetUtcNow();
            // Pruning runs on each completion, so entries older than the window do not accumulate.
            foreach (var expired in owner._completed.Where(e => owner._clock.GetUtcNow() - e.Value > owner._window).ToList())
                owner._completed.TryRemove(expired);
        }

        public void Dispose() => owner._running.TryRemove(key, out _);
    }
}

public sealed class ActivityTracker
{
    private int _active;

    public int Active => Volatile.Read(in _active);

    public IDisposable Begin()
    {
        Interlocked.Increment(ref _active);
        return new Scope(this);
    }

    private sealed class Scope(ActivityTracker owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes repeat disposals harmless, because only the first one decrements the
            // count.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref owner._active);
        }
    }
}

public sealed record FetchedFile(string FileName, byte[] Bytes, string? MimeType, bool EligibleToMark, int Code);
