/*
 * Calls the GDI+ flat API directly. The static constructor starts GDI+ before any member is used,
 * and Check turns every nonzero GDI+ status into an InvalidOperationException. LoadImage decodes a
 * byte array through an in-memory COM stream and returns the image together with its stream. The
 * caller owns both and must hand the pair to DisposeImage. Draw creates a temporary Graphics for a
 * device context on each call and deletes it afterwards.
 */
using System.Runtime.InteropServices;

namespace Pelsavel.Client.Native;

internal static partial class NativeGraphics
{
    static NativeGraphics()
    {
        // Only the version is set; the callback and the two suppression flags stay zero.
        STARTUP input = new() { Version = 1 };
        // If startup fails, the exception escapes the type initializer, so every later use of
        // NativeGraphics throws TypeInitializationException.
        Check(GdiplusStartup(out StartupToken, ref input, 0));
    }

    public static void Check(int status)
    {
        // Zero is the GDI+ Ok status; any other value, including generic errors, throws with the
        // numeric status in the message.
        if (status != 0)
        {
            throw new InvalidOperationException(
                "Operazione grafica Windows non disponibile (" + status + ").");
        }
    }

    public static (nint Image, nint Stream) LoadImage(byte[] bytes)
    {
        // SHCreateMemStream returns zero on failure, which is reported as a missing logo before
        // any GDI+ call is made.
        nint stream = SHCreateMemStream(bytes, (uint)bytes.Length);
        if (stream == 0) throw new InvalidOperationException("Logo non disponibile.");
        try
        {
            Check(GdipLoadImageFromStream(stream, out nint image));
            // The stream is returned with the image because GDI+ needs a stream-loaded image's
            // stream to stay alive for the image's whole lifetime.
            return (image, stream);
        }
        catch
        {
            // On a decode failure the stream is released before rethrowing, so the caller never
            // receives anything to dispose.
            Release(stream);
            throw;
        }
    }

    public static void Draw(nint dc, nint image, int x, int y, int width, int height)
    {
        Check(GdipCreateFromHDC(dc, out nint graphics));
        // The Graphics object is deleted in finally, even when drawing throws through Check.
        try { Check(GdipDrawImageRectI(graphics, image, x, y, width, height)); }
        finally { GdipDeleteGraphics(graphics); }
    }

    public static void DisposeImage(nint image, nint stream)
    {
        // Zero handles are skipped, so a pair with either handle unset can still be passed here.
        if (image != 0) GdipDisposeImage(image);
        if (stream != 0) Release(stream);
    }

    /// <summary>
    /// Sequential layout matching GdiplusStartupInput: version, debug callback,
    /// suppress-background-thread flag and suppress-external-codecs flag, with the two BOOL fields
    /// as int.
    /// </summary>
    private struct STARTUP
    {
        public uint Version;
        public nint Callback;
        public int Background;
        public int Codecs;
    }

    /// <summary>
    /// Matches a single GDI+ EncoderParameter: category GUID, value count, value type and a pointer
    /// to the values.
    /// </summary>
    private struct PARAMETER
    {
        public Guid Guid;
        public uint Count;
        public uint Type;
        public nint Value;
    }

    /// <summary>
    /// An EncoderParameters block with exactly one inline parameter, so Count is expected to be 1.
    /// </summary>
    private struct PARAMETERS
    {
        public uint Count;
        public PARAMETER Parameter;
    }

    /// <summary>
    /// Filled by GdiplusStartup in the static constructor and read-only afterwards.
    /// </summary>
    private static readonly nuint StartupToken;
    private static readonly Guid JpegEncoder =
        new("557cf401-1a04-11d3-9a73-0000f81ef32e");

    [DllImport("gdiplus.dll", EntryPoint = "GdiplusStartup")]
    private static extern int GdiplusStartup(
        out nuint token, ref STARTUP input, nint output);

    [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromHBITMAP")]
    private static extern int GdipCreateBitmapFromHBITMAP(
        nint bitmap, nint palette, out nint image);

    [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromScan0")]
    private static extern int GdipCreateBitmapFromScan0(
        int width, int height, int stride, int format, nint scan,
        out nint bitmap);

    [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageGraphicsContext")]
    private static extern int GdipGetImageGraphicsContext(
        nint image, out nint graphics);

    [DllImport("gdiplus.dll", EntryPoint = "GdipCreateFromHDC")]
    private static extern int GdipCreateFromHDC(nint dc, out nint graphics);

    [DllImport("gdiplus.dll", EntryPoint = "GdipSetInterpolationMode")]
    private static extern int GdipSetInterpolationMode(
        nint graphics, int mode);

    [DllImport("gdiplus.dll", EntryPoint = "GdipDrawImageRectI")]
    private static extern int GdipDrawImageRectI(
        nint graphics, nint image, int x, int y, int width, int height);

    [DllImport("gdiplus.dll", EntryPoint = "GdipSaveImageToStream")]
    private static extern int GdipSaveImageToStream(
        nint image, nint stream, in Guid encoder,
        ref PARAMETERS parameters);

    [DllImport("gdiplus.dll", EntryPoint = "GdipLoadImageFromStream")]
    private static extern int GdipLoadImageFromStream(
        nint stream, out nint image);

    [DllImport("gdiplus.dll", EntryPoint = "GdipDeleteGraphics")]
    private static extern int GdipDeleteGraphics(nint graphics);

    [DllImport("gdiplus.dll", EntryPoint = "GdipDisposeImage")]
    private static extern int GdipDisposeImage(nint image);

    /// <summary>
    /// The delete flag decides whether releasing the stream also frees the underlying HGLOBAL.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "CreateStreamOnHGlobal")]
    private static extern int CreateStreamOnHGlobal(
        nint memory, [MarshalAs(UnmanagedType.Bool)] bool delete,
        out nint stream);

    [DllImport("ole32.dll", EntryPoint = "GetHGlobalFromStream")]
    private static extern int GetHGlobalFromStream(
        nint stream, out nint memory);

    [DllImport("shlwapi.dll", EntryPoint = "SHCreateMemStream")]
    private static extern nint SHCreateMemStream(byte[] buffer, uint size);

    [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    private static extern bool GlobalUnlock(nint memory);
}
