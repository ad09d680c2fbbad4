using System.Runtime.InteropServices;

namespace Pelsavel.Client.Native;

internal sealed partial class RemotePointer
{
    private const uint WM_PAINT = 0x000F, WM_TIMER = 0x0113, SWP_NOACTIVATE = 0x0010;
    private const int SIZE = 48, SW_HIDE = 0, SW_SHOWNOACTIVATE = 4, NULL_BRUSH = 5, PS_SOLID = 0;
    private const nint HWND_TOPMOST = -1;
    /// <summary>
    /// COLORREF values are 0x00BBGGRR: magenta is the layered color key, the ring is orange.
    /// </summary>
    private const uint TRANSPARENT_KEY = 0x00FF00FF, RING = 0x000080FF, RING_EDGE = 0x00FFFFFF;
    /// <summary>
    /// The cursor point where the window was last placed. Touched only on the overlay thread.
    /// </summary>
    private POINT shown;

    /// <summary>
    /// Runs on the overlay thread. hiddenCursor tells that the window was hidden, so the timer
    /// neither hides it again every tick nor leaves it hidden when the cursor has not moved.
    /// </summary>
    private nint Procedure(nint h, uint m, nint w, nint l)
    {
        switch (m)
        {
            case WM_TIMER:
                long until = Interlocked.Read(ref activeUntil);
                CURSORINFO info = new() { Size = Marshal.SizeOf<CURSORINFO>() };
                if (until == 0 || Environment.TickCount64 >= until || !GetCursorInfo(ref info))
                {
                    Conceal(h);
                    return 0;
                }
                if (hiddenCursor || info.Point.X != shown.X || info.Point.Y != shown.Y)
                {
                    shown = info.Point;
                    // Centred on the cursor point and kept above other topmost windows.
                    SetWindowPos(h, HWND_TOPMOST, shown.X - SIZE / 2, shown.Y - SIZE / 2,
                        SIZE, SIZE, SWP_NOACTIVATE);
                    ShowWindow(h, SW_SHOWNOACTIVATE);
                    hiddenCursor = false;
                    InvalidateRect(h, 0, false);
                }
                return 0;
            case WM_PAINT:
                Paint(h);
                return 0;
            case WM_APP + 1:
                Conceal(h);
                return 0;
            case WM_CLOSE:
                DestroyWindow(h);
                window = 0;
                PostQuitMessage(0);
                return 0;
            default:
                return DefWindowProcW(h, m, w, l);
        }
    }

    private void Conceal(nint h)
    {
        if (hiddenCursor) return;
        ShowWindow(h, SW_HIDE);
        hiddenCursor = true;
    }

    /// <summary>
    /// Everything outside the ring is the color key and so see-through; the ring is drawn twice,
    /// orange inside a thin white edge, so it shows on dark and light backgrounds alike.
    /// </summary>
    private static void Paint(nint h)
    {
        nint dc = BeginPaint(h, out PAINT paint);
        RECT all = new() { Right = SIZE, Bottom = SIZE };
        nint key = CreateSolidBrush(TRANSPARENT_KEY);
        nint edge = CreatePen(PS_SOLID, 8, RING_EDGE), ring = CreatePen(PS_SOLID, 4, RING);
        FillRect(dc, ref all, key);
        nint oldBrush = SelectObject(dc, GetStockObject(NULL_BRUSH));
        nint oldPen = SelectObject(dc, edge);
        Ellipse(dc, 6, 6, 42, 42);
        SelectObject(dc, ring);
        Ellipse(dc, 6, 6, 42, 42);
        SelectObject(dc, oldPen);
        SelectObject(dc, oldBrush);
        DeleteObject(ring);
        DeleteObject(edge);
        DeleteObject(key);
        EndPaint(h, ref paint);
    }
}
