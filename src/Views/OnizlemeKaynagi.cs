using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CynoBex.Views;

/// <summary>
/// Motorun paylaşılan bellekteki CPU önizleme karesini ("Local\SelvabexEngine.Preview.&lt;ad&gt;")
/// bir WriteableBitmap'e kopyalar; GpuOnizlemeKaynagi'nin CPU ikizi. Başlık düzeni KareJpeg'inkiyle
/// aynıdır: 8 genişlik, 12 yükseklik, 16 satır baytı, 24 tampon başı, 28 tampon boyu, 32 geçerli
/// tampon (0–2), 40 kare sayacı.
/// </summary>
public sealed unsafe class OnizlemeKaynagi : IDisposable
{
    private readonly string _ad;
    private readonly DispatcherTimer _zaman;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;
    private long _sonDeneme;
    private long _sonKare = -1;

    public WriteableBitmap? Bitmap { get; private set; }
    /// <summary>Yeni bir bitmap nesnesi oluştuğunda (ilk kare, boyut değişimi) UI iş parçacığında tetiklenir.</summary>
    public event Action? BitmapDegisti;
    /// <summary>false döndüğünde kareler kopyalanmaz (pencere görünmezken).</summary>
    public Func<bool>? KopyalaGerekli { get; set; }

    public OnizlemeKaynagi(string ad)
    {
        _ad = ad;
        // Frames are polled on the creating (UI) thread at Render priority, so the bitmap is only
        // ever written where WPF reads it.
        _zaman = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) => Yokla(), Dispatcher.CurrentDispatcher);
    }

    private bool Ac()
    {
        // A missing mapping is retried at most every 300 ms, as in KareJpeg.
        if (Environment.TickCount64 - _sonDeneme < 300) return false;
        _sonDeneme = Environment.TickCount64;
        try
        {
            _mmf = MemoryMappedFile.OpenExisting("Local\\SelvabexEngine.Preview." + _ad, MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return true;
        }
        catch { Kapat(); return false; }
    }

    private void Kapat()
    {
        _acc?.Dispose(); _mmf?.Dispose();
        _acc = null; _mmf = null;
    }

    private void Yokla()
    {
        if (KopyalaGerekli?.Invoke() == false || (_acc == null && !Ac())) return;
        var acc = _acc!;
        long kare = acc.ReadInt64(40);
        if (kare == _sonKare) return;
        int gen = acc.ReadInt32(8), yuk = acc.ReadInt32(12), satirBayt = acc.ReadInt32(16);
        int tamponOfseti = acc.ReadInt32(24), tamponBoyu = acc.ReadInt32(28), tamponNo = acc.ReadInt32(32);
        // The same bounds as KareJpeg, plus the view size, are checked before any pointer is read.
        if (gen <= 0 || yuk <= 0 || gen > 4096 || yuk > 4096 || tamponNo < 0 || tamponNo > 2 || satirBayt < gen * 4
            || (long)satirBayt * yuk > tamponBoyu || tamponOfseti < 0 || tamponOfseti + (tamponNo + 1L) * tamponBoyu > acc.Capacity) return;
        _sonKare = kare;
        bool yeni = Bitmap == null || Bitmap.PixelWidth != gen || Bitmap.PixelHeight != yuk;
        // Kare ön-çarpımlı alfa taşır (GirdiOnizlemePaneli.Piksel bunu geri açar).
        if (yeni) Bitmap = new WriteableBitmap(gen, yuk, 96, 96, PixelFormats.Pbgra32, null);
        byte* f = null;
        acc.SafeMemoryMappedViewHandle.AcquirePointer(ref f);
        try
        {
            var kaynak = f + acc.PointerOffset + tamponOfseti + (long)tamponNo * tamponBoyu;
            Bitmap!.WritePixels(new Int32Rect(0, 0, gen, yuk), (nint)kaynak, satirBayt * yuk, satirBayt);
        }
        finally { acc.SafeMemoryMappedViewHandle.ReleasePointer(); }
        if (yeni) BitmapDegisti?.Invoke();
    }

    public void Dispose()
    {
        _zaman.Stop();
        Kapat();
    }
}
