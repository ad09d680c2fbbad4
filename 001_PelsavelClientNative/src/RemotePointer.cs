/*
 * Shows an indicator window for remote pointer activity on its own STA thread with its own message
 * loop. Moved pushes activeUntil three seconds ahead, while Hide zeroes it and posts WM_APP + 1 to
 * the window so the window work stays on the thread that owns it. The window is a layered,
 * non-activating tool popup with WS_EX_TRANSPARENT and a color key, and a 16 ms timer drives it.
 * Dispose sets the disposed flag, hides the indicator and posts WM_CLOSE without waiting. The
 * thread's finally destroys the window and unregisters its class.
 */
using System.Runtime.InteropServices;

namespace Pelsavel.Client.Native;

/// <summary>
/// Per-monitor-aware cursor overlay owned by its own message pump.
/// </summary>
internal sealed partial class RemotePointer : IDisposable
{
    private const uint WM_CLOSE = 0x0010, WM_APP = 0x8000;
    private const uint WS_POPUP = 0x80000000u,
        WS_EX_TOOLWINDOW = 0x00000080u, WS_EX_TRANSPARENT = 0x00000020u,
        WS_EX_NOACTIVATE = 0x08000000u,
        WS_EX_LAYERED = 0x80000u, LWA_COLORKEY = 0x1u, REMOTE_INDICATOR_DURATION_MILLISECONDS = 3000;
    /// <summary>
    /// Passed to SetThreadDpiAwarenessContext so this thread's window uses per-monitor DPI
    /// coordinates.
    /// </summary>
    private const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint WndProc(nint h, uint m, nint w, nint l);

    /// <summary>
    /// Kept in a field because the window class holds a raw function pointer to it.
    /// </summary>
    private readonly WndProc callback;
    private readonly Thread thread;
    /// <summary>
    /// Volatile so the pump thread sees a Dispose that happened while the window was being created.
    /// </summary>
    private volatile bool disposed;
    /// <summary>
    /// A TickCount64 deadline for showing the indicator; zero means inactive.
    /// </summary>
    private long activeUntil;
    /// <summary>
    /// Written only by the pump thread and read by Hide and Dispose. It is zero before creation and
    /// after teardown, and posts are skipped while it is zero.
    /// </summary>
    private nint window;
    private bool hiddenCursor;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? module);
    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>
    /// Sequential layout matching WNDCLASSEXW; Size must equal the marshaled struct size for
    /// registration to succeed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint Size, Style;
        public nint Procedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? Menu;
        public string Name;
        public nint SmallIcon;
    }
    private struct POINT { public int X, Y; }
    private struct CURSORINFO { public int Size; public int Flags; public nint Cursor; public POINT Point; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PAINT
    {
        public nint Dc;
        public int Erase;
        public RECT Rect;
        public int Restore, Update;
        public fixed byte Reserved[32];
    }
    private struct MSG { public nint Window; public uint Message; public nuint Wparam; public nint Lparam; public uint Time; public POINT Point; public uint Private; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WNDCLASS cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClassW(string name, nint instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint ex, string cls, string title,
        uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")]
    private static extern nuint SetTimer(nint h, nuint id, uint interval, nint callback);
    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hgt, uint flags);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int command);
    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CURSORINFO cursor);
    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(nint h, nint rect, bool erase);
    [DllImport("user32.dll")]
    private static extern nint BeginPaint(nint h, out PAINT paint);
    [DllImport("user32.dll")]
    private static extern bool EndPaint(nint h, ref PAINT paint);
    [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref RECT rect, nint brush);
    [DllImport("user32.dll")]
    private static extern nint LoadCursorW(nint instance, nint name);
    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h,
        uint step, nint brush, uint flags);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] private static extern nint CreatePen(int style, int width, uint color);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool Ellipse(nint dc, int l, int t, int r, int b);

    public RemotePointer()
    {
        callback = Procedure;
        thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Pelsavel indicatore mouse"
        };
        // The apartment must be set before Start; the thread then owns the window and its message
        // loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Example: at tick 10000 the indicator stays active until 13000, and each new move pushes the
    /// deadline forward again.
    /// </summary>
    public void Moved() =>
        Interlocked.Exchange(ref activeUntil,
            Environment.TickCount64 + REMOTE_INDICATOR_DURATION_MILLISECONDS);

    public void Hide()
    {
        Interlocked.Exchange(ref activeUntil, 0);
        if (window != 0) PostMessageW(window, WM_APP + 1, 0, 0);
    }

    private void Run()
    {
        SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        const string prefix = "PelsavelRemotePointer";
        // A GUID suffix gives every instance its own class name, so a second instance cannot fail
        // registration over a name already in use.
        string cls = prefix + Guid.NewGuid().ToString("N");
        WNDCLASS wc = new()
        {
            Size = (uint)Marshal.SizeOf<WNDCLASS>(),
            Procedure = Marshal.GetFunctionPointerForDelegate(callback),
            Instance = GetModuleHandleW(null),
            Name = cls
        };
        // If registration fails the thread ends without a window, and Hide and Dispose then post
        // nothing.
        if (RegisterClassExW(ref wc) == 0) return;
        try
        {
            window = CreateWindowExW(WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT |
                WS_EX_NOACTIVATE | WS_EX_LAYERED,
                cls, "Pelsavel - puntatore del tecnico", WS_POPUP, 0, 0, SIZE, SIZE,
                0, 0, wc.Instance, 0);
            // A Dispose that ran before the window existed could post nothing, so the flag is
            // checked once creation returns.
            if (window == 0 || disposed) return;

            // Only LWA_COLORKEY is set, so pixels of the key color become transparent and the
            // alpha value is not applied.
            SetLayeredWindowAttributes(window, TRANSPARENT_KEY, 0xFF, LWA_COLORKEY);
            // Timer id 1 fires about 60 times per second on this window.
            SetTimer(window, 1, 16, 0);

            // Runs until WM_QUIT or an error return.
            while (GetMessageW(out MSG msg, 0, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
        }
        finally
        {
            // Destroyed here on the creating thread, the only thread that can destroy it.
            if (window != 0) DestroyWindow(window);
            window = 0;
            UnregisterClassW(cls, wc.Instance);
        }
    }

    public void Dispose()
    {
        disposed = true;
        Hide();
        // Only posts the close; it does not wait for the pump thread to finish.
        if (window != 0) PostMessageW(window, WM_CLOSE, 0, 0);
    }

}
