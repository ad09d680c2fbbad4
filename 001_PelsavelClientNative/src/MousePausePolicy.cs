/*
 * Keeps a time-limited pause of local mouse input as an immutable Lease, whose Deadline is zero
 * when no pause is active. The lease reference is only replaced atomically, so a pause commits
 * only if the lease the caller captured is still installed. Expiry, Resume and Stop each install a
 * fresh zero lease. Hook callbacks ask ShouldSuppressMouse about every mouse event, and a physical
 * Escape keydown ends the pause. After Stop, no pause can start again.
 */
namespace Pelsavel.Client.Native;

internal sealed class MousePausePolicy
{
    /// <summary>
    /// Identity matters more than value: two zero-deadline leases are different objects, so a
    /// CompareExchange against a captured lease fails once any other swap has happened.
    /// </summary>
    internal sealed class Lease(long deadline)
    {
        internal long Deadline { get; } = deadline;
    }

    private const long MinimumMilliseconds = 1;
    private const long MaximumMilliseconds = 60000;
    private const uint LLMHF_INJECTED = 0x01;
    private const uint LLKHF_INJECTED = 0x10;
    private const uint VK_ESCAPE = 0x1B;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_SYSKEYDOWN = 0x0104;

    private Lease lease = new(0);
    private int stopped;

    internal Lease Capture() => Volatile.Read(ref lease);

    /// <summary>
    /// Starts a bounded remote hold only if the hook lifetime, requested lease,
    /// and deadline are still current. The deadline is committed exactly once.
    /// </summary>
    internal bool TryPause(Lease request, TimeSpan duration, long now)
    {
        // Rejects calls after Stop, durations that are zero or negative, a negative now, and any
        // now near long.MaxValue where adding up to 60000 would overflow.
        if (Volatile.Read(ref stopped) != 0 || duration <= TimeSpan.Zero ||
            now is < 0 or > long.MaxValue - MaximumMilliseconds) return false;
        if (request != Capture()) return false;
        // A pause is already active. An expired one is cleared and refused. An unexpired one
        // counts as success but keeps its original deadline.
        if (request.Deadline != 0)
        {
            if (now >= request.Deadline)
            {
                Expire(request);
                return false;
            }
            return Volatile.Read(ref stopped) == 0 && request == Capture();
        }

        // Example: 1.2 ms rounds up to 2 ms, and 5 minutes is capped at 60000 ms. The clamp also
        // guarantees at least 1 ms.
        long requested = (long)Math.Ceiling(Math.Min(
            duration.TotalMilliseconds, MaximumMilliseconds));
        var claimed = new Lease(now + Math.Clamp(
            requested, MinimumMilliseconds, MaximumMilliseconds));
        if (Interlocked.CompareExchange(ref lease, claimed, request) != request) return false;
        // Stop may run between the swap and this check. Clearing the lease here ensures a stopped
        // policy is never left paused.
        if (Volatile.Read(ref stopped) != 0) { Resume(); return false; }
        return claimed == Capture();
    }

    internal bool IsPaused(long now)
    {
        Lease current = Capture();
        if (Volatile.Read(ref stopped) != 0 || current.Deadline == 0) return false;
        // A negative now is treated as already expired.
        if (now < 0 || now >= current.Deadline)
        {
            Expire(current);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clears only if this exact lease is still installed, so a newer lease swapped in meanwhile
    /// survives.
    /// </summary>
    private void Expire(Lease current) =>
        Interlocked.CompareExchange(ref lease, new Lease(0), current);

    internal void Resume() => Interlocked.Exchange(ref lease, new Lease(0));

    internal void Stop()
    {
        Interlocked.Exchange(ref stopped, 1);
        Resume();
    }

    internal bool ShouldSuppressMouse(int code, uint flags, long now)
    {
        // Injected events never match. Only non-injected mouse events seen during an unexpired
        // lease are suppressed.
        return code == 0 && (flags & LLMHF_INJECTED) == 0 && IsPaused(now);
    }

    internal void Keyboard(int code, uint key, uint flags, uint message)
    {
        // Only a non-injected Escape keydown or syskeydown resumes the pause. Key-up and injected
        // Escape events are ignored.
        bool escape = code == 0 && key == VK_ESCAPE &&
            (flags & LLKHF_INJECTED) == 0 &&
            (message == WM_KEYDOWN ||
             message == WM_SYSKEYDOWN);
        if (escape) Resume();
    }
}
