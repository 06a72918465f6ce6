/*
 * Reads the latest preview frame that another process publishes in a named shared memory section
 * and returns it as JPEG bytes. Al opens the mapping lazily and rereads a header for a frame
 * counter, the size, the row stride and which of up to three buffers holds the pixels. It encodes
 * only when the counter has changed and otherwise hands back the cached JPEG. One lock guards all
 * state, so concurrent callers run one at a time and Dispose never closes the view in the middle
 * of a read.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Motorun paylaşılan bellekteki önizleme karesini
/// ("Local\SelvabexEngine.Preview.&lt;ad&gt;") okuyup JPEG olarak verir.
/// </summary>
public sealed unsafe class KareJpeg : IDisposable
{
    private readonly string _ad;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;
    private long _sonDeneme;
    private byte[]? _jpeg;
    private readonly object _kilit = new();
    /// <summary>
    /// Starts at -1 so the first valid header counts as a new frame.
    /// </summary>
    private long _sonKare = -1;

    public KareJpeg(string ad) => _ad = ad;

    /// <summary>Yeni kare varsa JPEG'e çevirir; yoksa son JPEG'i döndürür.</summary>
    public byte[]? Al(out bool yeni)
    {
        yeni = false;
        lock (_kilit)
        {
            if (_acc == null)
            {
                // Retries a failed open at most once every 300 ms. In between it returns the last
                // JPEG, which is null before any frame succeeded.
                if (Environment.TickCount64 - _sonDeneme < 300) return _jpeg;
                _sonDeneme = Environment.TickCount64;
                try
                {
                    _mmf = MemoryMappedFile.OpenExisting("Local\\SelvabexEngine.Preview." + _ad, MemoryMappedFileRights.Read);
                    _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                }
                catch { _acc?.Dispose(); _mmf?.Dispose(); _acc = null; _mmf = null; return _jpeg; }
            }
            var acc = _acc;
            long kare = acc.ReadInt64(40);
            if (kare == _sonKare) return _jpeg;

            int gen = acc.ReadInt32(8), yuk = acc.ReadInt32(12), satirBayt = acc.ReadInt32(16);
            int tamponOfseti = acc.ReadInt32(24), tamponBoyu = acc.ReadInt32(28), tamponNo = acc.ReadInt32(32);
            // _sonKare is set only after this check passes, so a header rejected now is read again
            // on the next call.
            if (gen <= 0 || yuk <= 0 || gen > 4096 || yuk > 4096 || tamponNo < 0 || tamponNo > 2 || satirBayt < gen * 4) return _jpeg;
            _sonKare = kare;
            yeni = true;
            using var bmp = new System.Drawing.Bitmap(gen, yuk, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, gen, yuk), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            byte* f = null;
            acc.SafeMemoryMappedViewHandle.AcquirePointer(ref f);
            try
            {
                // The source is the view start plus the buffer offset plus the index times the
                // buffer size. For example, offset 64, size 8294400 and index 1 give 8294464.
                var kaynak = f + acc.PointerOffset + tamponOfseti + (long)tamponNo * tamponBoyu;
                // Copies row by row because the source stride and the bitmap stride can differ.
                // With a width of 1920, each row moves 7680 bytes.
                for (int y = 0; y < yuk; y++)
                    Buffer.MemoryCopy(kaynak + (long)y * satirBayt, (void*)(bd.Scan0 + (nint)((long)y * bd.Stride)), bd.Stride, (long)gen * 4);
            }
            finally { acc.SafeMemoryMappedViewHandle.ReleasePointer(); }
            bmp.UnlockBits(bd);
            var kodcu = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var ep = new System.Drawing.Imaging.EncoderParameters(1);
            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
            using var akim = new MemoryStream();
            bmp.Save(akim, kodcu, ep);
            _jpeg = akim.ToArray();
            return _jpeg;
        }
    }

    public void Dispose()
    {
        lock (_kilit) { _acc?.Dispose(); _mmf?.Dispose(); _acc = null; _mmf = null; }
    }
}
