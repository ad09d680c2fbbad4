/*
 * Records whether a physical left-button release, or an Enter or Space key message, happened while
 * a consent prompt was open, and lets Confirm use that evidence once. A Prompt holds the tick at
 * which Begin opened it and the time of the latest qualifying input. Every change replaces the
 * whole Prompt atomically, so End or a new Begin discards any evidence. Confirm succeeds only when
 * the evidence is no older than one second and not earlier than Began, and it closes the prompt
 * when it succeeds.
 */
namespace Pelsavel.Client.Native;

internal sealed class PhysicalConsentPolicy
{
    private sealed class Prompt(long began, long? evidence = null)
    {
        internal long Began { get; } = began;
        internal long? Evidence { get; } = evidence;
    }

    private const uint LLMHF_INJECTED = 0x01;
    private const uint LLKHF_INJECTED = 0x10;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;
    private const uint WM_SYSKEYDOWN = 0x0104;
    private const uint WM_SYSKEYUP = 0x0105;
    private const uint VK_RETURN = 0x0D;
    private const uint VK_SPACE = 0x20;
    private const uint EvidenceWindowMilliseconds = 1000;

    private Prompt? prompt;

    internal void Begin(long now) =>
        Interlocked.Exchange(ref prompt, new Prompt(now));

    internal void End() => Interlocked.Exchange(ref prompt, null);

    internal void Mouse(int code, uint flags, uint message, uint timestamp, long now)
    {
        if (code == 0 &&
            (flags & LLMHF_INJECTED) == 0 &&
            message == WM_LBUTTONUP)
        {
            Record(timestamp, now);
        }
    }

    internal void Keyboard(
        int code, uint key, uint flags, uint message, uint timestamp, long now)
    {
        bool keyboardAction = code == 0 &&
            (flags & LLKHF_INJECTED) == 0 &&
            (key == VK_RETURN ||
                key == VK_SPACE);
        // Key-up messages count as well as key-down.
        bool keyMessage = message is
            WM_KEYDOWN or WM_KEYUP or
            WM_SYSKEYDOWN or WM_SYSKEYUP;
        if (keyboardAction && keyMessage) Record(timestamp, now);
    }

    internal bool Confirm(long now)
    {
        Prompt? current = Volatile.Read(ref prompt);
        // Evidence stamped later than now is rejected, as is evidence older than 1000 ms.
        if (current?.Evidence is not { } observed || now < observed ||
            now - observed > EvidenceWindowMilliseconds ||
            observed < current.Began) return false;
        // Only one confirmation can take a prompt, and a concurrent End or Begin makes this one
        // fail.
        return Interlocked.CompareExchange(ref prompt, null, current) == current;
    }

    private void Record(uint timestamp, long now)
    {
        Prompt? current = Volatile.Read(ref prompt);
        if (current is null || now < 0) return;
        // The hook time is a 32-bit millisecond tick, so it is subtracted from the low 32 bits of
        // now to get the event's age even across wraparound. Example: now's low bits are 5 and the
        // timestamp is 0xFFFFFFFE, giving a delay of 7.
        uint delay = unchecked((uint)now - timestamp);
        // Ignores input older than one second and input from before the prompt opened.
        if (delay > EvidenceWindowMilliseconds ||
            now - delay < current.Began) return;
        // If the prompt changed meanwhile, this record is dropped rather than retried.
        Interlocked.CompareExchange(
            ref prompt, new Prompt(current.Began, now - delay), current);
    }
}
