/*
 * Builds and drives the input settings window. The constructor fills the general tab from the
 * input and the engine, then subscribes to the mixer's input list. Selecting a tab builds its
 * panel group the first time it is needed, shows only that panel, and runs the colour, position
 * and layer refill passes. The refill actions are kept in lists. They run while _yukleniyor or
 * _konumYukleniyor is set, so control events raised during a refill do not reach the engine.
 * UygulaAsync is the shared path to the mixer: it either rebuilds the input's effects and layers
 * or only refreshes its view. The colour correction helpers (Hue/Sat rows, TeknikAlan wheel areas
 * and the preset menu) write into members of R and push changes with UygulaAsync(false).
 */
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

// Girdi ayar penceresinin çekirdeği: kurulum, sekmeler, doldurma/uygulama ve kodla kurulan panellerin ortak parçaları.
public partial class GirdiAyarWindow : Window
{
    private readonly MixerMotoru _m;
    private readonly Girdi _g;
    private GirdiOnizlemePaneli? _onizleme;

    /// <summary>Panellerin denetimlerini modelden yeniden dolduran eylemler (renk/PTZ/tally, konum, katman).</summary>
    private readonly List<Action> _renkDoldurucular = [], _konumDoldurucular = [], _katmanDoldurucular = [];

    /// <summary>Doldurma sürerken denetim olayları modele yazılmaz ve uygulanmaz.</summary>
    private bool _yukleniyor, _konumYukleniyor;
    private bool _zoomKoluSifirlaniyor, _katmanUygulaniyor, _katmanBekliyor, _ptzBagli;

    /// <summary>
    /// These are nullable. A null panel matches no child in the visibility loop of
    /// Sekmeler_SelectionChanged, so every child of PanelKabi would be collapsed.
    /// </summary>
    private FrameworkElement? _pKonum, _pKatman, _pGelismis;
    private int _konumKatman;
    private ComboBox _konumHedef = null!;
    private VKaydirici _donmeK = null!;
    private Button _eksenDugme = null!;
    private string _eksen = "Z";
    private Gorunum? _konumPanosu;
    private WrapPanel? _galeri;
    private KatmanDuzeni? _seciliDuzen;
    private Border? _anahtarKutusu;
    private ListBox? _efektListe;
    private StackPanel _efektOzellik = null!, _efektKirp = null!;
    private ToggleButton _ozellikSekme = null!, _kirpSekme = null!;

    /// <summary>
    /// The named controls set below come from the XAML, so InitializeComponent must run before any
    /// of them is touched.
    /// </summary>
    public GirdiAyarWindow(MixerMotoru m, Girdi g)
    {
        _m = m; _g = g;
        InitializeComponent();
        Title = $"{g.Numara}  {g.Baslik}";
        _onizleme = new GirdiOnizlemePaneli(m, g);
        OnizlemeKabi.Child = _onizleme;

        Ad.Text = g.Baslik;
        Dongu.IsChecked = g.Dongu;
        // One button per category colour. Only the input's current category gets a 2 px white
        // border.
        for (int k = 0; k < Kategoriler.Renkler.Length; k++)
        {
            var b = new Button { Width = 22, Height = 22, Margin = new Thickness(0, 0, 4, 0), Background = Firca(Kategoriler.Renkler[k]),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(k == g.Kategori ? 2 : 0) };
            AutomationProperties.SetAutomationId(b, "kategori" + k);
            b.Click += KategoriTiklandi(b, k);
            KategoriRenkleri.Children.Add(b);
        }
        KaynakBilgi.Text = g.Kaynak;
        KaynakBilgi.ToolTip = g.Kaynak;
        BilgiEnBoy.Text = Y(g.EnBoy);
        var (en, boy) = m.Motor.Cozunurluk;
        BilgiCozunurluk.Text = $"{en} x {boy}";
        BilgiKareHizi.Text = m.Motor.KareHizi.ToString("0.##", CultureInfo.InvariantCulture);
        BilgiTarama.Text = Y(g.Interlaced ? "Interlaced" : "Progressive");
        BaslikAlanlariKur();

        // Girdi kaldırılınca pencere kapanır; abonelik pencereyle birlikte bırakılır.
        NotifyCollectionChangedEventHandler silindi = Girdiler_CollectionChanged;
        // The handler is kept in a local so the same delegate instance that is subscribed here is
        // also handed to AbonelikBirak on close.
        _m.Girdiler.CollectionChanged += silindi;
        Closed += AbonelikBirak(silindi);

        Sekmeler.ItemsSource = Tum;
        // Selecting index 0 after ItemsSource is set makes sure the first tab is selected, so its
        // panel is the one shown.
        Sekmeler.SelectedIndex = 0;
    }

    /// <summary>Sekmeyi dil anahtarıyla seçer (örn. "ga_colourcorrection").</summary>
    public void SekmeSec(string anahtar)
    {
        // An unknown key leaves the current tab selected.
        if (Tum.FirstOrDefault(s => s.DilAnahtari == anahtar) is { } s) Sekmeler.SelectedItem = s;
    }

    private void Sekmeler_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Sekmeler.SelectedItem is not Sekme s) return;
        // A stopwatch is started only when GaOlc is set, and its time is logged after the tab has
        // been built and refilled.
        var olcum = GaOlc ? System.Diagnostics.Stopwatch.StartNew() : null;
        // Paneller ilk açılışta kurulur; aynı gruptaki paneller birlikte kurulur.
        switch (s.DilAnahtari)
        {
            case "ga_general": break;
            // "ga_general" builds nothing. Position and layers share one builder, and tally, PTZ
            // and advanced share another. Every other key, including the colour and effect tabs,
            // goes to RenkPanelleriniKur.
            case "ga_position" or "ga_layers": KonumPanelleriniKur(); break;
            case "ga_triggers": TetikPanelleriniKur(); break;
            case "ga_tally" or "ga_ptz" or "ga_advanced": TallyPtzGelismisPanelleriniKur(); break;
            default: RenkPanelleriniKur(); break;
        }
        FrameworkElement? panel = s.DilAnahtari switch
        {
            "ga_general" => P_genel, "ga_colouradjust" => _pAyar, "ga_colourkey" => _pAnahtar,
            "ga_colourcorrection" => _pDuzeltme, "ga_effects" => _pEfekt, "ga_position" => _pKonum,
            "ga_layers" => _pKatman, "ga_triggers" => _pTetik, "ga_tally" => _pTally, "ga_ptz" => _pPtz,
            _ => _pGelismis,
        };
        // The explicit FrameworkElement type in the foreach casts each child, so a child of any
        // other type would throw here.
        foreach (FrameworkElement p in PanelKabi.Children)
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        // All three refill passes run on every tab change, not only the one for the visible panel.
        RenkDoldur(); KonumDoldur(); KatmanDoldur();
        if (olcum is not null) Gunluk.Yaz($"Girdi ayarları {s.DilAnahtari}: {olcum.ElapsedMilliseconds} ms");
    }

    private static string Y(string metin) => Ceviri.Y(metin);

    private void RenkDoldur()
    {
        // The previous flag is restored rather than cleared, so a refill started while another
        // load is running leaves _yukleniyor true when it returns.
        bool eski = _yukleniyor; _yukleniyor = true;
        foreach (var d in _renkDoldurucular) d();
        _yukleniyor = eski;
    }

    /// <summary>
    /// Girdinin görünümünü motora uygular; <paramref name="katmanlar"/> ise girdinin kendi katmanları
    /// (efektler, key/fill, kompozit) da yeniden kurulur. Doldurma sırasında bir şey gönderilmez.
    /// </summary>
    private Task UygulaAsync(bool katmanlar = true)
    {
        // During either load flag nothing is sent, so slider events raised by refills end here as
        // a completed task.
        if (_yukleniyor || _konumYukleniyor) return Task.CompletedTask;
        // True rebuilds the input's effects and layers through EfektleriUygulaAsync. False only
        // refreshes its view through GorunumYenileAsync.
        return katmanlar ? _m.EfektleriUygulaAsync(_g) : _m.GorunumYenileAsync(_g);
    }

    /// <summary>Kutucuk kullanıcı tarafından değiştirilince işi çalıştırır; doldurma sırasındaki değişimler atlanır.</summary>
    private void Degisince(ToggleButton kutu, Func<Task> islem)
    {
        // One handler serves both Checked and Unchecked, so islem must read the box state itself.
        RoutedEventHandler h = async (_, _) => { if (!_yukleniyor && !_konumYukleniyor) await islem(); };
        kutu.Checked += h;
        kutu.Unchecked += h;
    }

    /// <summary>Başlık alanlarının değerlerini başlığa gönderir.</summary>
    private async void BaslikGuncelle()
    {
        // ToList takes a snapshot, so a change to Alanlar during the awaits does not break the
        // loop. A failed field is reported and the next one is still sent.
        foreach (var a in _g.Alanlar.ToList())
        {
            // Gorsel picks GorselAsync over MetinAsync. A non-null result is the error text.
            string? hata = a.Gorsel ? await _m.GorselAsync(_g, a.Ad, null, a.Deger) : await _m.MetinAsync(_g, a.Ad, null, a.Deger);
            if (hata != null) _m.HataBildir(a.Ad + ": " + hata);
        }
    }

    /// <summary>VISCA protokolü seçilip adres boşsa önerilen adres: NDI kaynağında yayın yapan makine, VISCA over IP portuyla.</summary>
    private string VarsayilanPtzAdresi() =>
        (_g.Tur == GirdiTuru.NDI ? MixerMotoru.NdiAdresi(_g.Kaynak)["ndi://".Length..].Split('/')[0] : "") + ":52381";

    // ---- Renk ayarı / anahtarlama kaydırıcısı (değer kutusu gizli) ----
    private VKaydirici Renk(StackPanel p, string ad, double min, double max, double vars, string id,
        Func<double> al, Action<double> ver, double etiketG = 185)
    {
        // The value format is "0.00", the label width etiketG defaults to 185 and the bar is 270
        // wide.
        var k = new VKaydirici(ad, min, max, vars, "0.00", false, (Brush)Application.Current.Resources["Text1"], false, etiketG, 270, id);
        k.Degisti += async v => { ver(v); await UygulaAsync(); };
        // The number box is collapsed, so only the slider is shown.
        k.Kutu.Visibility = Visibility.Collapsed;
        // Registering the filler lets RenkDoldur reload the slider from the model.
        _renkDoldurucular.Add(() => k.Deger = al());
        p.Children.Add(k);
        return k;
    }

    /// <summary>Konum sekmesinin kırpma kaydırıcısı: 0..1 oran, 1920×1080 karenin pikseli olarak gösterilir.</summary>
    private void KirpmaKaydiricisi(StackPanel p, string ad, string id, double vars, bool yatay, Func<double> al, Action<double> ver)
    {
        // This uses the same mapping as the effect crop sliders: for example, 0.5 on a vertical
        // edge shows as 540 px.
        double boy = yatay ? 1920 : 1080;
        var k = new VKaydirici(ad, 0, 1, vars, "0", false, (Brush)Application.Current.Resources["Text1"], false, 76, 170, id,
            x => Math.Round(x * boy), x => x / boy);
        // Unlike the colour sliders, this one checks _konumYukleniyor itself and starts
        // KonumUygulaAsync without awaiting it. Its filler goes to _konumDoldurucular.
        k.Degisti += v => { if (!_konumYukleniyor) { ver(v); _ = KonumUygulaAsync(); } };
        _konumDoldurucular.Add(() => k.Deger = al());
        p.Children.Add(k);
    }

    // ---- Renk düzeltme: Hue/Sat satırı, tekerlek alanı, hazır ayarlar ----

    /// <summary>−1..1 yatay çubuk + değer kutusu + sıfırlama (Hue, Sat).</summary>
    private void HueSatSatiri(Panel alt, string ad, Func<double> al, Action<double> ver)
    {
        alt.Children.Add(new TextBlock { Text = Y(ad), Foreground = Brushes.White, FontWeight = FontWeights.Bold, Width = 36,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        // The range is −1..1, and the bar starts empty until Goster runs from RenkDoldur.
        var c = new YatayCubuk { Width = 110, Min = -1, Max = 1 };
        AutomationProperties.SetAutomationId(c, "cc" + ad);
        var k = VmixDugme.KoyuKutu(44);
        k.Margin = new Thickness(2, 0, 2, 0);
        AutomationProperties.SetAutomationId(k, "cc" + ad + "Deger");
        // Goster reads the model value twice, once for the bar and once for the box text.
        void Goster() { c.Deger = al(); k.Text = al().ToString("0.##", CultureInfo.InvariantCulture); }
        // Values are clamped before being stored: typing 1.7 stores 1, and Goster then shows "1".
        // Only the view is refreshed.
        void Yaz(double v) { ver(Math.Clamp(v, -1, 1)); Goster(); _ = UygulaAsync(false); }
        void KutuOku()
        {
            // A comma is accepted as the decimal mark. Text that fails to parse is replaced by the
            // stored value. Both Enter and loss of focus read the box.
            if (double.TryParse(k.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) Yaz(v);
            else Goster();
        }
        c.Degisti += Yaz;
        k.KeyDown += (_, e) => { if (e.Key == Key.Enter) KutuOku(); };
        k.LostKeyboardFocus += (_, _) => KutuOku();
        _renkDoldurucular.Add(Goster);
        alt.Children.Add(c);
        alt.Children.Add(k);
        // Reset writes 0 through Yaz, so it is clamped, shown and applied like any other edit.
        alt.Children.Add(VmixDugme.Sifirla("cc" + ad + "Reset", () => Yaz(0)));
    }

    /// <summary>
    /// This async void wrapper lets the awaited routine serve as a click handler.
    /// </summary>
    private async void TemelOtoDuzelt(object sender, RoutedEventArgs e) => await TemelOtoDuzeltAsync();

    /// <summary>Renk düzeltme hazır ayarları: .ikracc dosyasından aç / kaydet, temizle, tekerlekleri sıfırla.</summary>
    private void HazirMenusu(Button hazir)
    {
        // The menu opens at once, below the preset button.
        var menu = new ContextMenu { PlacementTarget = hazir, Placement = PlacementMode.Bottom };
        MenuOgesiEkle(Dil.T("ac"), "ccHazirAc", CcHazirAcAsync, menu);
        MenuOgesiEkle(Dil.T("kaydet"), "ccHazirKaydet", CcHazirKaydet, menu);
        MenuOgesiEkle(Dil.T("temizle"), "ccHazirTemizle", () => CcSifirlaAsync(true), menu);
        menu.Items.Add(new Separator());
        MenuOgesiEkle(Y("Reset"), "ccHazirReset", () => CcSifirlaAsync(false), menu);
        menu.IsOpen = true;
    }

    /// <summary>Dosya: lift, gamma, gain dizileri ve [hue, sat] — dört elemanlı double[][].</summary>
    private async Task CcHazirAcAsync()
    {
        // The extra *.* filter lets a file with any extension be picked.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Colour Correction (*.ikracc)|*.ikracc|*.*|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var d = JsonSerializer.Deserialize<double[][]>(File.ReadAllText(dlg.FileName));
            // The file must hold exactly four arrays: three of length 4 and a last one of length
            // 2. A JSON null also fails this check. Failures are reported and return before
            // anything is refilled or applied.
            if (d is not { Length: 4 } || d.Take(3).Any(x => x is not { Length: 4 }) || d[3] is not { Length: 2 })
                throw new InvalidDataException(Path.GetFileName(dlg.FileName));
            (R.CcLift, R.CcGamma, R.CcGain, R.CcHue, R.CcSaturation) = (d[0], d[1], d[2], d[3][0], d[3][1]);
        }
        catch (Exception ex) { _m.HataBildir(ex.Message); return; }
        // Refill comes before apply, so the controls show the loaded values.
        RenkDoldur();
        await UygulaAsync(false);
    }

    private Task CcHazirKaydet()
    {
        // The suggested file name is the input title plus .ikracc.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Colour Correction (*.ikracc)|*.ikracc", FileName = _g.Baslik + ".ikracc" };
        if (dlg.ShowDialog(this) == true)
        {
            // The layout written here matches what CcHazirAcAsync reads, so a saved file can be
            // opened again.
            try { File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(new double[][] { R.CcLift, R.CcGamma, R.CcGain, [R.CcHue, R.CcSaturation] })); }
            catch (Exception ex) { _m.HataBildir(ex.Message); }
        }
        // The method is synchronous but returns a Task so it fits MenuOgesiEkle beside the async
        // entries.
        return Task.CompletedTask;
    }

    /// <summary>Temizle: tüm renk düzeltmesi (düzeltme açık kalır); Reset: yalnız tekerlekler (lift/gamma 0, gain 1).</summary>
    private async Task CcSifirlaAsync(bool hepsi)
    {
        // hepsi: RenkSifirla, then CcAcik forced back to true. Otherwise fresh arrays are
        // assigned: lift and gamma all 0, gain all 1.
        if (hepsi) { R.RenkSifirla(); R.CcAcik = true; }
        else (R.CcLift, R.CcGamma, R.CcGain) = (new double[4], new double[4], new double[] { 1, 1, 1, 1 });
        RenkDoldur();
        await UygulaAsync(false);
    }

    /// <summary>Bir renk tekerleği alanı (Lift/Gamma/Gain): tekerlek + parlaklık çubuğu ya da R/G/B çubukları, sayı kutuları.</summary>
    private sealed class TeknikAlan
    {
        private readonly GirdiAyarWindow w;
        private readonly Func<double[]> dizi;
        private readonly double olcek;
        public readonly double notr;
        public StackPanel tekerlekGrubu = null!, cubukGrubu = null!;
        public RenkTekerlegi tek = null!;
        public DikeyCubuk parlak = null!;
        public DikeyCubuk[] cubuklar = null!;
        public TextBox[] kutu = null!;
        /// <summary>Kurulum ve doldurma sürerken denetim olayları diziye yazılmaz.</summary>
        public bool dolduruluyor = true;

        /// <summary>
        /// Only the callbacks and numbers are stored here. The control fields are set later, and
        /// dolduruluyor starts true, so control events are ignored until it is cleared.
        /// </summary>
        public TeknikAlan(GirdiAyarWindow w, Func<double[]> dizi, double notr, double olcek) =>
            (this.w, this.dizi, this.notr, this.olcek) = (w, dizi, notr, olcek);

        public void Doldur()
        {
            // The flag is saved and restored for the same nesting reason as in RenkDoldur.
            bool eski = dolduruluyor; dolduruluyor = true;
            double[] d = dizi();
            // The wheel point comes from each channel's offset to neutral: with notr 1 and d =
            // 1.2, 1, 1, the offsets are 0.2, 0, 0.
            tek.Nokta = RenkTekerlegi.Noktaya(d[0] - notr, d[1] - notr, d[2] - notr, olcek);
            // The brightness bar is the mean of R, G and B: 0.1, 0.2 and 0.3 give 0.2. d[3] is not
            // read here.
            parlak.Deger = (d[0] + d[1] + d[2]) / 3;
            for (int i = 0; i < 3; i++)
            {
                kutu[i].Text = d[i].ToString("0.###", CultureInfo.InvariantCulture);
                cubuklar[i].Deger = d[i];
            }
            dolduruluyor = eski;
        }

        /// <summary>Çubuk görünümü seçiliyse tekerlek gizlenir, değilse R/G/B çubukları.</summary>
        public void GorunumGuncelle()
        {
            tekerlekGrubu.Visibility = w.R.CcCubuk ? Visibility.Collapsed : Visibility.Visible;
            cubukGrubu.Visibility = w.R.CcCubuk ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Tekerlek kayması parlaklığa eklenir; kanallar nötr ±1'de tutulur, 4. eleman parlaklığın kendisidir.</summary>
        public void Tekerlekten(Point _) => TekerlekUygula();
        /// <summary>
        /// Wheel and brightness events both lead to TekerlekUygula, which ignores the argument and
        /// reads the controls.
        /// </summary>
        public void Parlaktan(double _) => TekerlekUygula();

        private void TekerlekUygula()
        {
            if (dolduruluyor) return;
            // dizi() returns the stored array, so it is changed in place.
            double[] kayma = RenkTekerlegi.Kayma(tek.Nokta, olcek), d = dizi();
            // Each channel is brightness plus the wheel shift, clamped to notr ± 1. With notr 0,
            // brightness 0.2 and shift 0.1, the channel becomes 0.3.
            for (int i = 0; i < 3; i++) d[i] = Math.Clamp(parlak.Deger + kayma[i], notr - 1, notr + 1);
            d[3] = parlak.Deger;
            Degisti();
        }

        public void Cubuktan(int k, double v)
        {
            if (dolduruluyor) return;
            // A bar writes one channel directly, and no clamp is applied here.
            dizi()[k] = v;
            Degisti();
        }

        /// <summary>Okunamayan metin saklı değerle değiştirilir.</summary>
        public void KutuOku(int k)
        {
            if (dolduruluyor) return;
            // A value is written only if it parses and its clamped form differs by more than 1e-9.
            // With notr 1, typing 2.5 stores 2. An equal or unreadable entry just refills the
            // boxes.
            if (double.TryParse(kutu[k].Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && Math.Abs(Math.Clamp(v, notr - 1, notr + 1) - dizi()[k]) > 1e-9)
            {
                dizi()[k] = Math.Clamp(v, notr - 1, notr + 1);
                Degisti();
            }
            else Doldur();
        }

        /// <summary>Dört kanal da nötre döner.</summary>
        public void Sifirla()
        {
            // All four elements are set, including the brightness at index 3.
            Array.Fill(dizi(), notr);
            Degisti();
        }

        private void Degisti()
        {
            // Doldur runs first so the wheel, bars and boxes all agree, then a view-only apply
            // starts without being awaited.
            Doldur();
            _ = w.UygulaAsync(false);
        }
    }

    // ---- Efektler ----
    private EfektYuvasi? SeciliEfekt => (_efektListe?.SelectedItem as ListBoxItem)?.Tag as EfektYuvasi;

    /// <summary>Eklenebilecek efektlerin menüsü; eklenen yuva seçilir ve uygulanır.</summary>
    private void EfektMenusu()
    {
        var menu = new ContextMenu();
        // Each menu item builds a throwaway slot only for its display name. The click adds a fresh
        // slot of that name.
        foreach (string ad in EfektYuvasi.VmixEfektleri.Concat(EfektYuvasi.SelvabexEfektleri))
            MenuOgesiEkle(Y(EfektYuvasi.Yeni(ad).GorunenAd), "efEkle-" + ad, async () =>
            {
                _g.EfektYuvalari.Add(EfektYuvasi.Yeni(ad));
                EfektListeDoldur();
                // The new slot is the last one, so selecting Count - 1 selects it.
                _efektListe!.SelectedIndex = _g.EfektYuvalari.Count - 1;
                await UygulaAsync();
            }, menu);
        menu.IsOpen = true;
    }

    /// <summary>Seçili yuvayı listede bir yukarı (−1) ya da aşağı (+1) taşır.</summary>
    private async void EfektTasi(int yon)
    {
        // Without a selected effect nothing moves.
        if (SeciliEfekt is not { } y) return;
        int i = _g.EfektYuvalari.IndexOf(y), h = i + yon;
        // Moves past either end are ignored.
        if (h < 0 || h >= _g.EfektYuvalari.Count) return;
        (_g.EfektYuvalari[i], _g.EfektYuvalari[h]) = (_g.EfektYuvalari[h], _g.EfektYuvalari[i]);
        EfektListeDoldur();
        await UygulaAsync();
    }

    /// <summary>Özellik/Kırpma sekme düğmelerini eşler: biri seçilince öteki bırakılır ve ilgili alan gösterilir.</summary>
    private void SekmeBagla(ToggleButton bu, ToggleButton diger)
    {
        bu.Checked += (_, _) =>
        {
            // Checking this button unchecks its partner. Then each area's visibility follows its
            // own button.
            diger.IsChecked = false;
            _efektOzellik.Visibility = _ozellikSekme.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            _efektKirp.Visibility = _kirpSekme.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        };
        // Seçili düğmeye yeniden basmak onu bırakmaz: her an bir sekme seçili kalır.
        bu.Unchecked += (_, _) => { if (diger.IsChecked != true) bu.IsChecked = true; };
    }
}
