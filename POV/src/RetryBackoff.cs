using System.IO;
namespace POV;

/// <summary>
/// Per-key waits after failures: the first failure waits <c>first</c>, each further one twice as
/// long, never more than <c>max</c>; a success forgets the key. Keys are whatever the caller
/// retries (a game's exe, a process id). Safe to use from several threads.
/// </summary>
public sealed class RetryBackoff(TimeSpan? first, TimeSpan? max)
{
    // A game whose capture failed is tried again after 30 s, backing off to 10 minutes.
    readonly TimeSpan first = first ?? TimeSpan.FromSeconds(30);
    readonly TimeSpan max = max ?? TimeSpan.FromMinutes(10);
    readonly Dictionary<string, (int Failures, DateTime Next)> keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the key has no failure waiting out, or its wait is over.</summary>
    public bool CanTry(string key, DateTime now)
    {
        lock (keys) return !keys.TryGetValue(key, out var state) || now >= state.Next;
    }

    /// <summary>Counts a failure and returns how long to wait before the next try.</summary>
    public TimeSpan Failed(string key, DateTime now)
    {
        lock (keys)
        {
            var failures = keys.TryGetValue(key, out var state) ? state.Failures + 1 : 1;
            // 2^(n-1) times the first wait; the exponent is capped so the double can't overflow.
            var wait = TimeSpan.FromTicks((long)Math.Min(max.Ticks, first.Ticks * Math.Pow(2, Math.Min(failures - 1, 30))));
            keys[key] = (failures, now + wait);
            return wait;
        }
    }

    public void Succeeded(string key)
    {
        lock (keys) keys.Remove(key);
    }
}
