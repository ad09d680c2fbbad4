using System.Runtime.InteropServices;

namespace Pelsavel.Client.Native;

internal static partial class NativeGraphics
{
    /// <summary>
    /// 32 bits per pixel, blue-green-red and an unused fourth byte: the layout of a 32-bit GDI DIB.
    /// </summary>
    private const int PixelFormat32bppRGB = 0x00022009;
    private const uint EncoderParameterValueTypeLong = 4, STREAM_SEEK_END = 2;
    private static readonly Guid QualityParameter = new("1d5be4b5-fa4a-452d-9cdd-5db35105e7eb");

    /// <summary>
    /// Encodes width by height pixels read from scan, stride bytes per row, top row first. The
    /// pixels are only wrapped, not copied, so scan may point inside a larger image: a tile at
    /// (x, y) of a W-wide buffer is scan + (y * W + x) * 4 with stride W * 4.
    /// </summary>
    public static unsafe byte[] Jpeg(nint scan, int width, int height, int stride, int quality)
    {
        Check(GdipCreateBitmapFromScan0(width, height, stride, PixelFormat32bppRGB, scan, out nint bitmap));
        try
        {
            // The stream owns its HGLOBAL and frees it on its last Release.
            Check(CreateStreamOnHGlobal(0, true, out nint stream));
            try
            {
                int value = Math.Clamp(quality, 0, 100);
                PARAMETERS parameters = new()
                {
                    Count = 1,
                    Parameter = new()
                    {
                        Guid = QualityParameter, Count = 1,
                        Type = EncoderParameterValueTypeLong, Value = (nint)(&value)
                    }
                };
                Check(GdipSaveImageToStream(bitmap, stream, JpegEncoder, ref parameters));
                // The HGLOBAL may be larger than what was written, so the size is the stream's
                // end, found with IStream::Seek (slot 5 of its table).
                ulong size;
                var seek = (delegate* unmanaged[Stdcall]<nint, long, uint, ulong*, int>)
                    (*(nint**)stream)[5];
                Check(seek(stream, 0, STREAM_SEEK_END, &size));
                Check(GetHGlobalFromStream(stream, out nint memory));
                nint data = GlobalLock(memory);
                if (data == 0) throw new InvalidOperationException("Immagine non disponibile.");
                try
                {
                    byte[] bytes = new byte[checked((int)size)];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    return bytes;
                }
                finally { GlobalUnlock(memory); }
            }
            finally { Release(stream); }
        }
        finally { GdipDisposeImage(bitmap); }
    }

    /// <summary>
    /// IUnknown::Release of a COM stream.
    /// </summary>
    private static void Release(nint unknown) => Marshal.Release(unknown);
}
