/*
 * Runs low-level mouse and keyboard hooks on a dedicated background thread with its own message
 * loop, and routes each hooked event to MousePausePolicy and PhysicalConsentPolicy. The
 * constructor waits up to three seconds for the thread to install both hooks and a 100 ms timer,
 * and disposes itself if that does not happen. Pausing, consent confirmation and IsPaused all
 * require HooksAvailable, so they only succeed while the hooks are live. Dispose and the thread's
 * own cleanup both stop the pause policy and end consent, so whichever path ends the hooks leaves
 * no pause or consent prompt active.
 */
using System.Runtime.InteropServices;
using Pelsavel.Core;

namespace Pelsavel.Client.Native;

/// <summary>
/// The hooks are owned by a dedicated thread.
/// </summary>
public sealed class NativeMousePause : ILocalMousePause, IDisposable, ILocalConsentEvidence
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint HookProcedure(int code, nint message, nint data);

    /// <summary>
    /// The delegates are held in fields because native code calls them through the installed hooks;
    /// without these references the GC could collect them.
    /// </summary>
    private readonly HookProcedure mouseCallback;
    private readonly HookProcedure keyboardCallback;
    private readonly Thread hookThread;
    private readonly MousePausePolicy policy = new();
    private readonly PhysicalConsentPolicy consent = new();
    private readonly ManualResetEventSlim initialized = new(false);
    /// <summary>
    /// Stays zero until Pump publishes its native thread id. Dispose posts WM_QUIT only once it is
    /// nonzero.
    /// </summary>
    private uint threadId;
    private int available;
    private int disposed;

    public NativeMousePause()
    {
        mouseCallback = Mouse;
        keyboardCallback = Keyboard;
        hookThread = new Thread(Pump)
        {
            IsBackground = true,
            Name = "Pelsavel physical mouse pause"
        };
        hookThread.Start();
        // initialized is also set in Pump's finally, so a failed start returns early instead of
        // waiting the full three seconds. A timeout marks the instance disposed.
        if (!initialized.Wait(TimeSpan.FromSeconds(3))) Dispose();
    }

    internal bool HooksAvailable =>
        Volatile.Read(ref available) == 1 && Volatile.Read(ref disposed) == 0;

    public bool IsPaused => HooksAvailable && policy.IsPaused(Now);

    public bool TryPause(TimeSpan duration)
    {
        // The lease is captured before the availability check, so any swap in between makes the
        // policy's compare-and-swap fail.
        var request = policy.Capture();
        return HooksAvailable && policy.TryPause(request, duration, Now);
    }

    public void Resume() => policy.Resume();
    public void BeginConsent()
    {
        // If the hooks are down, any open prompt is cleared instead, so Confirm cannot succeed on
        // old evidence.
        if (HooksAvailable) consent.Begin(Now);
        else consent.End();
    }
    public bool ConfirmPhysicalConsent() => HooksAvailable && consent.Confirm(Now);
    public void EndConsent() => consent.End();

    /// <summary>
    /// Milliseconds since boot, the same clock for both policies and compared against the 32-bit
    /// hook timestamps.
    /// </summary>
    private static long Now => (long)GetTickCount64();

    private void Pump()
    {
        nint mouseHook = 0, keyboardHook = 0;
        nuint timer = 0;
        try
        {
            // Peeking creates this thread's message queue before its id is published, so
            // PostThreadMessageW from Dispose has a queue to reach.
            PeekMessageW(out _, IntPtr.Zero, 0, 0, 0);
            Volatile.Write(ref threadId, GetCurrentThreadId());
            // If Dispose ran before the id was published, it could not post WM_QUIT, so the thread
            // exits here instead.
            if (Volatile.Read(ref disposed) != 0) return;

            nint module = GetModuleHandleW(null);
            // Thread id 0 makes these global low-level hooks; their callbacks run on this thread
            // while it pumps messages.
            mouseHook = SetWindowsHookExW(WH_MOUSE_LL, mouseCallback, module, 0);
            if (mouseHook == 0) return;
            keyboardHook = SetWindowsHookExW(WH_KEYBOARD_LL, keyboardCallback, module, 0);
            if (keyboardHook == 0) return;

            // A timer without a window posts WM_TIMER to this thread every 100 ms, so the loop
            // wakes and the expiry check below runs even with no input.
            timer = SetTimer(0, 0, 100, 0);
            if (timer == 0 || Volatile.Read(ref disposed) != 0) return;

            Volatile.Write(ref available, 1);
            initialized.Set();
            // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
            while (Volatile.Read(ref disposed) == 0 &&
                GetMessageW(out Message message, 0, 0, 0) > 0)
            {
                // A timer observation releases an expired remote lease on
                // this same hook thread, with no polling from the mouse path.
                policy.IsPaused(Now);
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Availability is cleared first, so callers stop relying on the hooks before teardown.
            Volatile.Write(ref available, 0);
            policy.Stop();
            consent.End();
            if (timer != 0) KillTimer(0, timer);
            if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
            if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
            // Wakes a constructor still waiting when startup fails.
            initialized.Set();
            // Keeps the callbacks reachable until after both hooks are removed.
            GC.KeepAlive(mouseCallback);
            GC.KeepAlive(keyboardCallback);
        }
    }

    private nint Mouse(int code, nint message, nint data)
    {
        if (code == HC_ACTION && data != 0)
        {
            // Flags and time are at byte offsets 12 and 16 of MSLLHOOKSTRUCT, after the 8-byte
            // point and the 4-byte mouseData.
            uint flags = (uint)Marshal.ReadInt32(data, MSLLHOOKSTRUCT_FLAGS);
            long now = Now;
            consent.Mouse(
                code, flags, (uint)message,
                (uint)Marshal.ReadInt32(data, MSLLHOOKSTRUCT_TIME), now);
            // Returning nonzero without calling the next hook blocks the event; everything else is
            // passed on.
            if (policy.ShouldSuppressMouse(code, flags, now)) return 1;
        }
        return CallNextHookEx(0, code, message, data);
    }

    private nint Keyboard(int code, nint message, nint data)
    {
        if (code == HC_ACTION && data != 0)
        {
            uint key = (uint)Marshal.ReadInt32(data, KBDLLHOOKSTRUCT_VIRTUAL_KEY);
            uint flags = (uint)Marshal.ReadInt32(data, KBDLLHOOKSTRUCT_FLAGS);
            // The pause policy sees the key first, so a physical Escape resumes before consent
            // processing.
            policy.Keyboard(code, key, flags, (uint)message);
            consent.Keyboard(code, key, flags, (uint)message,
                (uint)Marshal.ReadInt32(data, KBDLLHOOKSTRUCT_TIME), Now);
        }
        return CallNextHookEx(0, code, message, data);
    }

    public void Dispose()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        policy.Stop();
        consent.End();
        Volatile.Write(ref available, 0);
        uint id = Volatile.Read(ref threadId);
        if (id != 0) PostThreadMessageW(id, WM_QUIT, 0, 0);
        // Skips the join on the hook thread itself to avoid waiting on itself, and waits at most
        // 500 ms otherwise.
        if (Environment.CurrentManagedThreadId != hookThread.ManagedThreadId)
            hookThread.Join(TimeSpan.FromMilliseconds(500));
    }

    private const int WH_MOUSE_LL = 14;
    private const int WH_KEYBOARD_LL = 13;
    private const int HC_ACTION = 0;
    private const int MSLLHOOKSTRUCT_FLAGS = 12;
    private const int MSLLHOOKSTRUCT_TIME = 16;
    /// <summary>
    /// KBDLLHOOKSTRUCT fields: vkCode at 0, scanCode at 4, flags at 8, time at 12.
    /// </summary>
    private const int KBDLLHOOKSTRUCT_VIRTUAL_KEY = 0;
    private const int KBDLLHOOKSTRUCT_TIME = 12;
    private const int KBDLLHOOKSTRUCT_FLAGS = 8;
    private const uint WM_QUIT = 0x0012;

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetWindowsHookExW(
        int id, HookProcedure callback, nint module, uint thread);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMessageW(
        out Message message, nint window, uint minimum, uint maximum);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PeekMessageW(
        out Message message, nint window, uint minimum, uint maximum, uint remove);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessageW(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool PostThreadMessageW(
        uint thread, uint message, nuint wparam, nint lparam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nuint SetTimer(
        nint window, nuint timer, uint interval, nint callback);
    [DllImport("user32.dll")]
    private static extern bool KillTimer(nint window, nuint timer);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
