namespace CynoBex.Core.Engine;

public sealed partial class GpuOnizlemeKaynagi
{
    // COM çağrıları sanal tablo sırasıyla: IDirect3D9Ex::CreateDeviceEx 20; IDirect3DDevice9::CreateTexture 23,
    // StretchRect 34; IDirect3DTexture9::GetSurfaceLevel 18.
    private static unsafe partial class D3d9
    {
        private const int A8R8G8B8 = 21, HedefYuzey = 1, VarsayilanHavuz = 0;

        private static void* Yontem(nint nesne, int sira) => (*(void***)nesne)[sira];

        /// <summary>Paylaşımlı dokuları açmak için tek D3D9Ex aygıtı; ilk çağrıda kurulur, kurulamazsa Zero.</summary>
        public static nint Aygit()
        {
            if (_denendi) return _aygit;
            _denendi = true;
            if (Direct3DCreate9Ex(32, out var d3d) < 0 || d3d == 0) return 0;
            var pencere = GetDesktopWindow();
            var p = new SunumParametreleri
            {
                BackBufferWidth = 1, BackBufferHeight = 1, BackBufferCount = 1,
                SwapEffect = 1, hDeviceWindow = pencere, Windowed = 1, PresentationInterval = 0x80000000,
            };
            nint aygit;
            // HAL aygıtı; donanım köşe işleme | çok iş parçacıklı | FPU korumalı.
            int hr = ((delegate* unmanaged[Stdcall]<nint, uint, int, nint, uint, SunumParametreleri*, void*, nint*, int>)Yontem(d3d, 20))
                (d3d, 0, 1, pencere, 0x40 | 0x4 | 0x2, &p, null, &aygit);
            System.Runtime.InteropServices.Marshal.Release(d3d);
            if (hr >= 0) _aygit = aygit;
            return _aygit;
        }

        /// <summary>Paylaşım tutamacındaki dokuyu açar (yeni ise yeni paylaşımlı hedef doku oluşturur) ve ilk yüzeyini verir.</summary>
        public static bool PaylasimliDokuAc(nint aygit, int g, int y, nint paylasim, out nint doku, out nint yuzey, bool yeni)
        {
            doku = yuzey = 0;
            nint d, s, tutamac = yeni ? 0 : paylasim;
            int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, uint, int, int, nint*, nint*, int>)Yontem(aygit, 23))
                (aygit, (uint)g, (uint)y, 1, HedefYuzey, A8R8G8B8, VarsayilanHavuz, &d, &tutamac);
            if (hr < 0 || d == 0) return false;
            hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Yontem(d, 18))(d, 0, &s);
            if (hr < 0 || s == 0)
            {
                System.Runtime.InteropServices.Marshal.Release(d);
                return false;
            }
            doku = d;
            yuzey = s;
            return true;
        }

        /// <summary>Kaynak yüzeyi hedef yüzeye GPU'da kopyalar.</summary>
        public static bool Kopyala(nint aygit, nint kaynak, nint hedef) =>
            aygit != 0 && ((delegate* unmanaged[Stdcall]<nint, nint, void*, nint, void*, int, int>)Yontem(aygit, 34))
                (aygit, kaynak, null, hedef, null, 0) >= 0;
    }
}
