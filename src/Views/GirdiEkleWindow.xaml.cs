/*
 * Lets the user pick an input type from TumTurler, shows that type's settings panel, and on
 * confirm turns the panel's fields into a source string, title and option callback for
 * MixerMotoru.GirdiEkleAsync. The window closes with DialogResult true only when an input comes
 * back; otherwise it stays open for correction. Choosing a row in Turler runs
 * Turler_SelectionChanged, which toggles the panels, fills the device, template and history lists,
 * and starts or stops the network page timer. Recent paths per type live in the static _son map,
 * which is loaded once from JSON under Ayarlar.VeriKoku and rewritten after each change, so all
 * window instances share it. The network page refreshes _agOgeler every three seconds and keeps
 * the chosen box or window title in _agSecili, which Tamam_Click reads through AgEkleAsync for the
 * "ndi" type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CynoBex.Core;
using CynoBex.Core.Mixer;
using Microsoft.Win32;

namespace CynoBex.Views;

public partial class GirdiEkleWindow : Window
{
    /// <summary>En son kullanılanlar — tür başına (disk)</summary>
    static readonly string _sonYolu = Path.Combine(Ayarlar.VeriKoku, "son-dosyalar.json");
    /// <summary>
    /// Static, so the file is read once per process when the type is first used, and every window
    /// shares the same in-memory lists keyed by type (for example "video" or "imageseq").
    /// </summary>
    static readonly Dictionary<string, List<string>> _son = SonDosyalariYukle();

    /// <summary>
    /// A missing or unreadable file, or malformed JSON, yields an empty map rather than an
    /// exception. A JSON null also becomes an empty map through the ?? fallback.
    /// </summary>
    static Dictionary<string, List<string>> SonDosyalariYukle()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_sonYolu)) ?? new(); }
        catch { return new(); }
    }
    static void SonDosyalariKaydet()
    {
        // The folder is created first so the first save works on a fresh data root. Write failures
        // are swallowed, so the in-memory lists stay current even when the file could not be
        // updated.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_sonYolu)!); File.WriteAllText(_sonYolu, JsonSerializer.Serialize(_son)); } catch { }
    }
    /// <summary>
    /// Returns the stored list itself rather than a copy, so a caller holding it sees later
    /// SonaEkle changes. An unknown key gives an empty array.
    /// </summary>
    public static IReadOnlyList<string> SonKullanilanlar(string anahtar) => _son.TryGetValue(anahtar, out var l) ? l : Array.Empty<string>();
    /// <summary>
    /// Moves a path to the front of its type's list, drops older duplicates and keeps at most 20
    /// entries, then persists the whole map.
    /// </summary>
    public static void SonaEkle(string anahtar, string yol)
    {
        if (!_son.TryGetValue(anahtar, out var l)) _son[anahtar] = l = new();
        // The match ignores case, so re-adding "C:\Clips\A.mp4" after "c:\clips\a.mp4" leaves one
        // entry with the newer spelling.
        l.RemoveAll(y => y.Equals(yol, StringComparison.OrdinalIgnoreCase));
        // Insert first, then trim. With 20 entries already stored and a new path, the count
        // reaches 21 and RemoveRange(20, 1) drops the oldest one.
        l.Insert(0, yol); if (l.Count > 20) l.RemoveRange(20, l.Count - 20);
        SonDosyalariKaydet();
    }

    private readonly MixerMotoru _m;
    /// <summary>
    /// Created lazily by AgSayfasiAc the first time the network page opens. It is disposed and set
    /// to null when the window closes.
    /// </summary>
    private Core.Engine.AgKaynakOnizleyici? _ag;
    /// <summary>
    /// Ticks every three seconds to refresh network sources. It only runs while the network page is
    /// the selected panel.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _agZaman;
    /// <summary>
    /// Pairs of (shown label, value passed on). Tamam_Click sends Item2 of the selected index, and
    /// sends nothing for index 0.
    /// </summary>
    private List<(string, string)> _kameraBicimleri = new();
    /// <summary>
    /// Filled by AygitlariDoldurAsync for audio input. Tamam_Click uses membership in this map to
    /// tell these devices from DirectShow ones.
    /// </summary>
    private readonly Dictionary<string, string> _wasapi = new();      // etiket → s= dizgesi
    /// <summary>
    /// Filled only for the camera type. A hit in Tamam_Click switches the camera source to
    /// "decklink:" plus the stored number.
    /// </summary>
    private readonly Dictionary<string, int> _decklink = new();      // etiket → cihaz no
    /// <summary>Menüdeki tür listesi: anahtar + dil anahtarı + arayüz panel adı</summary>
    public static readonly TurOgesi[] TumTurler =
    {
        new("video", "gt_video", "dosya"),
        new("list", "gt_list", "liste"),
        new("camera", "gt_camera", "aygit"),
        new("ndi", "gt_ndi", "ag"),
        new("stream", "gt_stream", "adres"),
        new("imageseq", "gt_imageseq", "dosya"),
        new("videodelay", "gt_videodelay", "gecikme"),
        new("image", "gt_image", "dosya"),
        new("photos", "gt_photos", "dosya"),
        new("powerpoint", "gt_powerpoint", "dosya"),
        new("colour", "gt_colour", "renk"),
        new("audio", "gt_audio", "dosya"),
        new("audioinput", "gt_audioinput", "aygit"),
        new("title", "gt_title", "baslik"),
        new("virtualset", "gt_virtualset", "sanalset"),
        new("browser", "gt_browser", "adres"),
        new("videocall", "gt_videocall", "arama"),
        new("zoom", "gt_zoom", "aygit"),
        new("telestrator", "gt_telestrator", "bilgi"),
        new("mix", "gt_mix", "bilgi"),
        new("blank", "gt_blank", "bilgi"),
        new("output", "gt_output", "bilgi"),
        new("preview", "gt_preview", "bilgi"),
    };
    /// <summary>
    /// Describes one row of the type list. Anahtar selects the Tamam_Click branch, DilAnahtari
    /// gives the shown name, and Panel is compared against fixed strings in Turler_SelectionChanged
    /// to decide which settings panel is visible.
    /// </summary>
    public sealed record TurOgesi(string Anahtar, string DilAnahtari, string Panel)
    {
        public string Ad => Dil.T(DilAnahtari);
        /// <summary>
        /// ToString returns Ad so the ListBox shows the name without needing a template.
        /// </summary>
        public override string ToString() => Ad;
        /// <summary>
        /// Icon glyph per key. Unknown keys fall back to the default arm, so new types still get a
        /// glyph.
        /// </summary>
        public string Simge => Anahtar switch
        {
            "video" => "\uE714", "list" => "\uEA37", "camera" => "\uE722", "ndi" => "\uE968",
            "stream" => "\uE93E", "imageseq" => "\uE8B9", "videodelay" => "\uE916",
            "image" => "\uE8B9", "photos" => "\uE91B", "powerpoint" => "\uE786",
            "colour" => "\uE790", "audio" => "\uE8D6", "audioinput" => "\uE720",
            "title" => "\uE8D2", "virtualset" => "\uE80F", "videocall" => "\uE717",
            "zoom" => "\uE8A3", "telestrator" => "\uE70F", "blank" => "\uE739",
            "output" => "\uE7F4", "preview" => "\uE890", "mix" => "\uE8AB",
            "desktop" => "\uE7F8", _ => "\uE8A5"
        };
    }
    /// <summary>
    /// One entry per box on the network page, in the same order as the buttons in AgKutular.
    /// </summary>
    private readonly List<AgOge> _agOgeler = new();
    /// <summary>
    /// Either a box from _agOgeler or a standalone "PENCERE" entry made by
    /// AgPencere_SelectionChanged; AgEkleAsync adds whatever is held here.
    /// </summary>
    private AgOge? _agSecili;
    /// <summary>
    /// Guard that stops a timer tick from starting a second refresh while one is still awaiting
    /// discovery or frames.
    /// </summary>
    private bool _agYenileniyor;

    /// <summary>
    /// Fixed format values offered for card devices. The empty first entry is shown as the v_auto
    /// label and, being index 0, is never sent as an option.
    /// </summary>
    private static readonly string[] DeckLinkBicimleri =
        { "", "1080i5000", "1080p5000", "1080p2500", "1080i5994", "1080p5994",
          "1080p2997", "1080p3000", "1080p6000", "720p5000", "720p5994", "2160p5000", "2160p2500", "PAL", "NTSC" };
    public GirdiEkleWindow(MixerMotoru m, string? baslangic = null)
    {
        InitializeComponent();
        _m = m;

        // The new style is based on the existing container style so its other setters are kept,
        // and only the padding is added.
        Turler.ItemContainerStyle = new Style(typeof(ListBoxItem), Turler.ItemContainerStyle)
        {
            Setters = { new Setter(Control.PaddingProperty, new Thickness(10, 4, 10, 4)) }
        };
        Turler.ItemsSource = TumTurler;
        // Offers every slot from 1 to one past the current count. With 3 inputs the items are 1 to
        // 4, and index 3 preselects 4, the next free number.
        for (int i = 1; i <= m.Girdiler.Count + 1; i++) Numara.Items.Add(i);
        Numara.SelectedIndex = m.Girdiler.Count;

        SesKanaliKutu.ItemsSource = new[] { Dil.T("stereo"), Dil.T("sol_mono"), Dil.T("sag_mono") };
        SesKanaliKutu.SelectedIndex = 0;

        MasaustuFps.ItemsSource = new[] { "15", "25", "30", "50", "60" };
        MasaustuFps.SelectedItem = "30";
        // The screen list is read once here, and these indexes match the ones used when the
        // desktop options are built.
        var ekranlar = Core.Engine.EkranPenceresi.Ekranlar();
        MasaustuEkran.ItemsSource = ekranlar.Select((e, i) =>
            $"{Dil.T("ekran")} {i + 1}  ({e.Bounds.Width}x{e.Bounds.Height})").ToList();
        MasaustuEkran.SelectedIndex = 0;

        var kaynaklar = m.Girdiler.Select(g => $"{g.Numara}  {g.Baslik}").ToList();
        GecikmeKaynak.ItemsSource = kaynaklar;
        // With no inputs there is nothing to delay, so the combo stays unselected and Tamam_Click
        // returns early for "videodelay".
        if (kaynaklar.Count > 0) GecikmeKaynak.SelectedIndex = 0;

        // The v_none entry is prepended, so in SanalSetEkleAsync combo index n maps to Girdiler[n
        // - 1] and index 0 means an empty slot.
        var setKaynak = new List<string> { Dil.T("v_none") }; setKaynak.AddRange(kaynaklar);
        foreach (var c in new[] { SanalSet1, SanalSet2, SanalSet3 }) { c.ItemsSource = setKaynak; c.SelectedIndex = 0; }
        SanalSetArka.ItemsSource = new[] { Dil.T("ss_studyo_koyu"), Dil.T("ss_studyo_mavi"), Dil.T("ss_studyo_acik") };
        SanalSetArka.SelectedIndex = 0;
        SanalSetDuzen.ItemsSource = new[] { Dil.T("ss_tek"), Dil.T("ss_iki"), Dil.T("ss_sunucu_ekran"), Dil.T("ss_uclu") };
        SanalSetDuzen.SelectedIndex = 0;
        foreach (int h in AramaOdalari.Sureler)
            AramaSure.Items.Add(new ComboBoxItem { Content = Dil.T("call_saat", h), Tag = h });
        // A stored duration that is not in Sureler gives IndexOf -1, which is clamped to the first
        // entry.
        AramaSure.SelectedIndex = Math.Max(0, Array.IndexOf(AramaOdalari.Sureler, m.Ayarlar.AramaSuresiSaat));

        // A null or unknown starting key makes FindIndex return -1, which falls back to the first
        // type. Setting SelectedIndex raises Turler_SelectionChanged, which builds the initial
        // panel.
        Turler.SelectedIndex = Math.Max(0, Array.FindIndex(TumTurler, t => t.Anahtar == baslangic));
    }

    private TurOgesi? Secili => Turler.SelectedItem as TurOgesi;

    /// <summary>
    /// Maps a flag to Visible or Collapsed. Collapsed takes no layout space, unlike Hidden.
    /// </summary>
    internal static Visibility Gorunurluk(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

    private void Turler_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can fire with no selection, and there is nothing to lay out then.
        if (Turler.SelectedItem is not TurOgesi t) return;
        PanelDosya.Visibility = t.Panel == "dosya" ? Visibility.Visible : Visibility.Collapsed;
        PanelListe.Visibility = t.Panel == "liste" ? Visibility.Visible : Visibility.Collapsed;
        PanelRenk.Visibility = t.Panel == "renk" ? Visibility.Visible : Visibility.Collapsed;
        PanelAdres.Visibility = t.Panel == "adres" ? Visibility.Visible : Visibility.Collapsed;
        PanelAygit.Visibility = t.Panel == "aygit" ? Visibility.Visible : Visibility.Collapsed;
        PanelMasaustu.Visibility = t.Panel == "masaustu" ? Visibility.Visible : Visibility.Collapsed;
        PanelAg.Visibility = t.Panel == "ag" ? Visibility.Visible : Visibility.Collapsed;
        // Opening the network page starts its polling and leaving it stops the timer, so discovery
        // does not keep running behind another panel.
        if (t.Panel == "ag") AgSayfasiAc(); else AgSayfasiKapat();
        PanelGecikme.Visibility = t.Panel == "gecikme" ? Visibility.Visible : Visibility.Collapsed;
        PanelSanalSet.Visibility = t.Panel == "sanalset" ? Visibility.Visible : Visibility.Collapsed;
        PanelArama.Visibility = t.Panel == "arama" ? Visibility.Visible : Visibility.Collapsed;
        PanelBaslik.Visibility = t.Panel == "baslik" ? Visibility.Visible : Visibility.Collapsed;
        PanelBilgi.Visibility = t.Panel == "bilgi" ? Visibility.Visible : Visibility.Collapsed;
        PanelFaz.Visibility = Visibility.Collapsed;
        // Re-enabled on every type change so a new panel always starts with the confirm button
        // usable.
        BtnTamam.IsEnabled = true;

        // Templates are loaded only the first time the title panel is shown and then reused.
        if (t.Panel == "baslik" && Sablonlar.ItemsSource == null)
        {
            Sablonlar.ItemsSource = MixerMotoru.Sablonlar()
                .Select(x => SablonOgesi.Olustur(x.Item1, x.Item2)).ToList();
            if (Sablonlar.Items.Count > 0) Sablonlar.SelectedIndex = 0;
        }

        if (t.Panel == "aygit")
        {
            // The "ndi" and "zoom" keys share the same source label; every other device type uses
            // its own gt_ key.
            AygitEtiket.Text = t.Anahtar == "ndi" || t.Anahtar == "zoom" ? Dil.T("ndi_kaynak") : Dil.T("gt_" + t.Anahtar);
            KameraSecenekleri.Visibility = t.Anahtar == "camera" ? Visibility.Visible : Visibility.Collapsed;
            SesGirisSecenekleri.Visibility = t.Anahtar == "audioinput" ? Visibility.Visible : Visibility.Collapsed;
            NdiSecenekleri.Visibility = t.Anahtar is "ndi" or "zoom" ? Visibility.Visible : Visibility.Collapsed;
            AygitNotu.Visibility = t.Anahtar == "zoom" ? Visibility.Visible : Visibility.Collapsed;
            AygitNotu.Text = Dil.T("zoom_not");
            // Fire-and-forget. The method checks on its own whether the type changed while it was
            // waiting.
            _ = AygitlariDoldurAsync();
        }
        if (t.Panel == "masaustu" && MasaustuPencere.ItemsSource == null)
            MasaustuPencere.ItemsSource = MixerMotoru.PencereBasliklari();
        // The text stores line breaks as a literal backslash-n pair, which is turned into a real
        // newline here.
        if (t.Panel == "bilgi") BilgiMetni.Text = Dil.T("bilgi_" + t.Anahtar).Replace("\\n", "\n");

        DosyaAciklama.Text = t.Anahtar switch
        {
            "image" => Dil.T("resim_sec"),
            "audio" => Dil.T("ses_sec"),
            "powerpoint" => Dil.T("ppt_sec"),
            "photos" => Dil.T("foto_sec"),
            "imageseq" => Dil.T("dizi_sec"),
            _ => Dil.T("video_sec")
        };
        AlfaVar.Visibility = t.Anahtar == "video" ? Visibility.Visible : Visibility.Collapsed;
        TaramaliVar.Visibility = t.Anahtar == "video" ? Visibility.Visible : Visibility.Collapsed;
        DiziFpsSatiri.Visibility = t.Anahtar == "imageseq" ? Visibility.Visible : Visibility.Collapsed;
        AdresEtiket.Text = Dil.T("adres");
        BoyutSatiri.Visibility = t.Anahtar == "browser" ? Visibility.Visible : Visibility.Collapsed;
        CssSatiri.Visibility = t.Anahtar == "browser" ? Visibility.Visible : Visibility.Collapsed;
        // Default CSS is filled in only while the box is empty, so text the user entered survives
        // switching types.
        if (t.Anahtar == "browser" && TarayiciCss.Text.Length == 0)
            TarayiciCss.Text = "body { background-color: rgba(0, 0, 0, 0); margin: 0px auto; overflow: hidden; } ::-webkit-scrollbar { display: none; }";
        AkisTuruSatiri.Visibility = t.Anahtar == "stream" ? Visibility.Visible : Visibility.Collapsed;
        AkisSecenekleri.Visibility = t.Anahtar == "stream" ? Visibility.Visible : Visibility.Collapsed;
        // The stream kinds are set once. The order matters because index 0 is plain URL input, 1
        // is SRT caller and 2 is SRT listener.
        if (t.Anahtar == "stream" && AkisTuru.Items.Count == 0)
        {
            AkisTuru.ItemsSource = new[]
            {
                "RTMP / RTSP / HTTP / UDP",
                "SRT (Caller)",     // gelenlere bağlanılacak adres
                "SRT (Listener)"    // dışarıdan bağlanılacak adres
            };
            AkisTuru.SelectedIndex = 0;
        }
        // Called directly so the SRT and address rows follow the new type. The handler reads only
        // the combos, not its arguments.
        AkisTuru_SelectionChanged(this, null!);
        // A copy of the stored list is shown, so SonaEkle changes reach the ListBox only on the
        // next type change.
        SonDosyalar.ItemsSource = _son.TryGetValue(t.Anahtar, out var son) ? son.ToList() : null;
        // Cleared on each type change so a path picked for one type is not sent to another.
        DosyaYolu.Text = "";
    }

    /// <summary>
    /// True for stream index 1 (caller) or 2 (listener). Plain URL input is index 0.
    /// </summary>
    private bool SrtSecili => Secili?.Anahtar == "stream" && AkisTuru.SelectedIndex > 0;

    private void AkisTuru_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Turler.SelectedItem == null) return;
        SrtAlanlari.Visibility = SrtSecili ? Visibility.Visible : Visibility.Collapsed;
        AdresSatiri.Visibility = SrtSecili ? Visibility.Collapsed : Visibility.Visible;
        // The listener listens on a local interface, so no remote host is needed.
        SrtHost.IsEnabled = AkisTuru.SelectedIndex != 2; // Listener: yerel arayüzde dinler
    }

    /// <summary>
    /// Builds the SRT address from the form. Listener mode passes an empty host. Empty or
    /// non-numeric port and latency become 0, and a key length item whose content is not a number
    /// becomes 0.
    /// </summary>
    private string SrtAdresiOlustur() => CikisAyari.SrtAdresi(
        AkisTuru.SelectedIndex == 2 ? "listener" : "caller",
        AkisTuru.SelectedIndex == 2 ? "" : SrtHost.Text,
        Sayi(SrtPortu.Text, 0), Sayi(SrtGecikme.Text, 0),
        SrtParola.Password,
        int.TryParse((SrtAnahtar.SelectedItem as ComboBoxItem)?.Content as string, out int uzunluk) ? uzunluk : 0,
        SrtStreamId.Text);

    private async Task AygitlariDoldurAsync()
    {
        // The type is captured before any await so the result can be dropped if the user switches
        // type meanwhile.
        var tur = Secili!.Anahtar;
        // Clears the list at once so stale devices from the previous type are not offered while
        // loading.
        Aygit.ItemsSource = null;
        var ff = Path.Combine(_m.Motor.MotorKlasoru, "ffmpeg.exe");
        List<string> liste;
        if (tur is "ndi" or "zoom")                      // NDI / Zoom: aynı bulucu
        {
            liste = await _m.NdiKaynaklariAsync();
            if (tur == "zoom") // Zoom varsa önüne al
                liste = liste.OrderByDescending(x => x.Contains("ZOOM", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else
        {
            // Device enumeration runs on a worker thread to keep the UI responsive. It returns
            // both video and audio lists in one call.
            var (video, ses) = await Task.Run(() => MixerMotoru.DshowAygitlari(ff));
            liste = tur == "camera" ? video : ses;
            if (tur == "audioinput")
            {
                _wasapi.Clear();
                foreach (var (etiket, s) in await _m.WasapiKaynaklariAsync()) _wasapi[etiket] = s;
                // The first WASAPI entry goes first, then the DirectShow devices, then the other
                // WASAPI entries. WASAPI A, B, C with DirectShow X, Y gives A, X, Y, B, C.
                liste = _wasapi.Keys.Take(1).Concat(liste).Concat(_wasapi.Keys.Skip(1)).ToList();
            }
            if (tur == "camera")
            {
                // Audio pairing for cameras starts with v_none, which Tamam_Click treats as no
                // extra audio device.
                var sesler = new List<string> { Dil.T("v_none") };
                sesler.AddRange(ses);
                KameraSes.ItemsSource = sesler;
                KameraSes.SelectedIndex = 0;
                // DeckLink kartları (decklink:N)
                _decklink.Clear();
                // Only devices whose Giris flag is set are offered. Each is keyed by a prefixed
                // label and mapped to its No value.
                foreach (var d in (await _m.DeckLinkAygitlariAsync()).Where(x => x.Giris))
                    _decklink["DeckLink " + d.Etiket] = d.No;
                // Card entries go first. DirectShow capture entries with the matching name prefix
                // are hidden when at least one card was found and are kept when none was, so the
                // same hardware is not listed twice.
                liste = _decklink.Keys.Concat(liste.Where(x =>
                    !x.StartsWith("Decklink Video Capture", StringComparison.OrdinalIgnoreCase)
                    || _decklink.Count == 0)).ToList();
            }
        }
        // Guard for a type change during the awaits: the list belongs to the old type and is
        // discarded.
        if (Secili?.Anahtar != tur) return; // bu arada başka tür seçilmiş
        Aygit.ItemsSource = liste;
        if (liste.Count > 0) Aygit.SelectedIndex = 0;
    }

    // DeckLink giriş biçimleri (ilk öğe = otomatik)
    private async void Aygit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only camera devices have formats. The pattern also skips a null selection while the list
        // is being replaced.
        if (Secili?.Anahtar != "camera" || Aygit.SelectedItem is not string cihaz) return;
        if (_decklink.ContainsKey(cihaz))
        {
            // Card devices get the fixed table: labels for display and the raw strings as values,
            // with the empty string labelled v_auto.
            _kameraBicimleri = DeckLinkBicimleri.Select(b =>
                (b.Length == 0 ? Dil.T("v_auto") : b, b)).ToList();
            KameraBicim.ItemsSource = _kameraBicimleri.Select(x => x.Item1).ToList();
        }
        else
        {
            var ff = Path.Combine(_m.Motor.MotorKlasoru, "ffmpeg.exe");
            // Formats for other devices are read from the device through the ffmpeg.exe in the
            // engine folder, on a worker thread.
            _kameraBicimleri = await Task.Run(() => MixerMotoru.KameraBicimleri(ff, cihaz));
            KameraBicim.ItemsSource = _kameraBicimleri.Select(x => x.Item1).ToList();
        }
        // Always resets to index 0, which Tamam_Click treats as no format option.
        KameraBicim.SelectedIndex = 0;
    }

    /// <summary>
    /// Reruns discovery for the selected type and repopulates Aygit.
    /// </summary>
    private async void AygitYenile_Click(object sender, RoutedEventArgs e) => await AygitlariDoldurAsync();

    private void PencereYenile_Click(object sender, RoutedEventArgs e) =>
        MasaustuPencere.ItemsSource = MixerMotoru.PencereBasliklari();

    private void Gozat_Click(object sender, RoutedEventArgs e)
    {
        // Folder-based types pick a folder; every other type picks a single file.
        var tur = Secili!.Anahtar;
        if (tur is "photos" or "imageseq")
        {
            var fb = new OpenFolderDialog();
            if (fb.ShowDialog(this) == true) DosyaYolu.Text = fb.FolderName;
            return;
        }
        // Filter strings alternate label and pattern. Video offers video only, video plus audio,
        // and all files.
        var dlg = new OpenFileDialog
        {
            Filter = tur == "image" ? $"Resim|{MixerMotoru.ResimFiltresi}|*.*|*.*" :
                     tur == "audio" ? $"Ses|{MixerMotoru.SesFiltresi}|*.*|*.*" :
                     tur == "powerpoint" ? "PowerPoint|*.pptx;*.ppt;*.ppsx;*.pps|*.*|*.*" :
                     $"Video|{MixerMotoru.VideoFiltresi}|Video + Ses|{MixerMotoru.VideoFiltresi};{MixerMotoru.SesFiltresi}|*.*|*.*"
        };
        if (dlg.ShowDialog(this) == true) DosyaYolu.Text = dlg.FileName;
    }
    private void Temizle_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the selected type's history and saves the map at once.
        _son.Remove(Secili!.Anahtar); SonDosyalar.ItemsSource = null; SonDosyalariKaydet();
    }
    private void SonDosyalar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clicking a history entry fills the path box, and Tamam_Click reads the path from there.
        if (SonDosyalar.SelectedItem is string y) DosyaYolu.Text = y;
    }
    /// <summary>Son kullanılandan çift tıkla doğrudan ekle.</summary>
    private void SonDosyalar_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on an entry adds it straight away, since the selection change has already
        // copied it into DosyaYolu.
        if (SonDosyalar.SelectedItem is string) Tamam_Click(sender, e);
    }

    private void ListeEkle_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = $"Video / Ses / M3U|{MixerMotoru.VideoFiltresi};{MixerMotoru.SesFiltresi};*.m3u;*.m3u8|*.*|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Each chosen file goes through ListeyeEkle, so playlist files expand into their entries.
        foreach (var f in dlg.FileNames) ListeyeEkle(f);
    }
    private void ListeyeEkle(string f)
    {
        // Playlist files are expanded in place of being added as items. Blank lines and lines
        // starting with # are skipped.
        if (f.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                foreach (var s in File.ReadAllLines(f).Where(x => x.Trim().Length > 0 && !x.StartsWith("#")))
                    ListeOgeleri.Items.Add(Path.IsPathRooted(s) ? s : Path.Combine(Path.GetDirectoryName(f)!, s));
            }
            catch { }
        }
        else ListeOgeleri.Items.Add(f);
    }
    private void ListeOgeleri_Drop(object sender, DragEventArgs e)
    {
        // Only file drops are handled; other data formats are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] d)
            foreach (var f in d) ListeyeEkle(f);
    }
    private void ListeKaldir_Click(object sender, RoutedEventArgs e)
    {
        // SelectedIndex is -1 with no selection, so nothing is removed then.
        if (ListeOgeleri.SelectedIndex >= 0) ListeOgeleri.Items.RemoveAt(ListeOgeleri.SelectedIndex);
    }
    private void ListeTemizle_Click(object sender, RoutedEventArgs e) => ListeOgeleri.Items.Clear();
    /// <summary>
    /// Moves the selected item one step by removing and reinserting it, and keeps it selected.
    /// Moves past either end are ignored: index 0 with yon -1 gives j = -1 and returns.
    /// </summary>
    private void ListeKaydir(int yon)
    {
        var i = ListeOgeleri.SelectedIndex; var j = i + yon;
        if (i < 0 || j < 0 || j >= ListeOgeleri.Items.Count) return;
        var o = ListeOgeleri.Items[i]; ListeOgeleri.Items.RemoveAt(i); ListeOgeleri.Items.Insert(j, o);
        ListeOgeleri.SelectedIndex = j;
    }
    private void ListeYukari_Click(object sender, RoutedEventArgs e) => ListeKaydir(-1);
    private void ListeAsagi_Click(object sender, RoutedEventArgs e) => ListeKaydir(1);
    private void ListeKaristir_Click(object sender, RoutedEventArgs e)
    {
        // Shuffles by sorting on a random key per item, then rebuilds the list in that order.
        var l = ListeOgeleri.Items.Cast<object>().OrderBy(_ => Random.Shared.Next()).ToList();
        ListeOgeleri.Items.Clear();
        foreach (var o in l) ListeOgeleri.Items.Add(o);
    }
    private void RenkKodu_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Partial or invalid text throws during conversion and is ignored, so the swatch keeps the
        // last valid colour while the user types.
        try { RenkOrnek.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RenkKodu.Text)); }
        catch { }
    }
    private void RenkSec_Click(object sender, RoutedEventArgs e)
    {
        var renk = RenkSeciciWindow.Sec(this, RenkKodu.Text, true);
        // Selecting the single-colour option makes Tamam_Click use the code instead of the
        // transparent or bars choice.
        if (renk is not null) { RenkKodu.Text = renk; RenkTek.IsChecked = true; }
    }
    /// <summary>
    /// With no selection or a non-string Tag this falls back to "pgm". The null check on AramaGeri
    /// allows calls before the control exists.
    /// </summary>
    private string AramaGeriKaynagi => (AramaGeri?.SelectedItem as ComboBoxItem)?.Tag as string ?? "pgm";

    /// <summary>
    /// Falls back to 24 hours when no duration with an int Tag is selected.
    /// </summary>
    private int AramaSaat => (AramaSure?.SelectedItem as ComboBoxItem)?.Tag is int h ? h : 24;
    /// <summary>Sanal set düzenleri: (büyüklük, dx, dy)</summary>
    private static readonly (double Buyukluk, double Dx, double Dy)[][] SanalSetDuzenleri =
    {
        new[] { (0.62, 0.0, -0.06) },
        new[] { (0.5, -0.45, -0.08), (0.5, 0.45, -0.08) },
        new[] { (0.58, -0.42, -0.06), (0.38, 0.5, 0.25) },
        new[] { (0.42, -0.6, -0.1), (0.42, 0.0, -0.1), (0.42, 0.6, -0.1) },
    };

    private void SanalSetGozat_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = $"Resim|{MixerMotoru.ResimFiltresi}|*.*|*.*" };
        // Writing a path into the editable combo's text makes it differ from the selected item,
        // which SanalSetEkleAsync reads as a custom background.
        if (dlg.ShowDialog(this) == true) SanalSetArka.Text = dlg.FileName;
    }

    /// <summary>
    /// Returns the cached studio PNG for style 0, 1 or 2, drawing it only when the file does not
    /// exist yet. An existing file is reused as is, so a change to the drawing below shows only
    /// after that file is deleted.
    /// </summary>
    private static string StudyoArkaPlani(int tur)
    {
        var yol = Path.Combine(Ayarlar.VeriKoku, "sanal-set", $"studyo{tur}.png");
        if (File.Exists(yol)) return yol;
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        // Picks the top gradient colour, the bottom colour and the floor colour. Any value other
        // than 1 or 2 gives the first palette.
        var (ust, alt, raf) = tur switch
        {   // tur: 0 koyu, 1 mavi, 2 açık
            1 => (Color.FromRgb(11, 42, 94), Color.FromRgb(3, 11, 28), Color.FromRgb(16, 44, 85)),
            2 => (Color.FromRgb(217, 222, 228), Color.FromRgb(140, 150, 162), Color.FromRgb(184, 192, 202)),
            _ => (Color.FromRgb(42, 46, 52), Color.FromRgb(8, 9, 11), Color.FromRgb(28, 32, 38))
        };
        var sahne = new DrawingVisual();
        using (var dc = sahne.RenderOpen())
        {
            // Angle 90 runs the gradient from top to bottom over the full 1920x1080 frame.
            dc.DrawRectangle(new LinearGradientBrush(ust, alt, 90), null, new Rect(0, 0, 1920, 1080));
            // Nine faint panels, 200 px apart and 160 px wide, from x = 80 to the last one ending
            // at x = 1840.
            for (int i = 0; i < 9; i++)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), null,
                    new Rect(80 + i * 200, 120, 160, 560));
            // The floor band fills the bottom 320 px, starting at y = 760, with a thin highlight
            // line just above it.
            dc.DrawRectangle(new LinearGradientBrush(raf, alt, 90), null, new Rect(0, 760, 1920, 320));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), null,
                new Rect(0, 758, 1920, 3));
            // ufak bir platform
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(80, 88, 98), Color.FromRgb(32, 36, 42), 90),
                null, new Rect(560, 820, 800, 200), 18, 18);
        }
        // Renders at 96 dpi, so one drawing unit equals one pixel and the PNG is exactly
        // 1920x1080.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1920, 1080, 96, 96,
            PixelFormats.Pbgra32);
        rtb.Render(sahne);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using (var fs = File.Create(yol)) enc.Save(fs);
        return yol;
    }

    /// <summary>Sanal set sahnesi: arka plan + seçilen kamera/oda kaynakları düzene göre yerleştirilir.</summary>
    private async Task<Girdi?> SanalSetEkleAsync(int? no)
    {
        // The built-in studio is used only when one of the first three items is selected and the
        // text still equals that item. Otherwise the text is taken as a file path with surrounding
        // quotes and spaces trimmed.
        var arka = SanalSetArka.SelectedIndex is >= 0 and < 3 && SanalSetArka.Text == SanalSetArka.SelectedItem as string
            ? StudyoArkaPlani(SanalSetArka.SelectedIndex) : SanalSetArka.Text.Trim('"', ' ');
        if (!File.Exists(arka)) { KoyuMesaj.Goster(this, Dil.T("ss_arka_yok")); return null; }
        // The slot sources are read before the new input is added. Index 0 is v_none and gives
        // null; index n gives Girdiler[n - 1].
        var secilen = new[] { SanalSet1, SanalSet2, SanalSet3 }
            .Select(c => c.SelectedIndex > 0 ? _m.Girdiler[c.SelectedIndex - 1] : null).ToList();
        // The set itself is added as an image input of the background file.
        var girdi = await _m.GirdiEkleAsync(GirdiTuru.Image, arka, Dil.T("gt_virtualset"), no);
        if (girdi is null) return null;
        // Clamping also covers SelectedIndex -1, which falls back to the first layout.
        var duzen = SanalSetDuzenleri[Math.Clamp(SanalSetDuzen.SelectedIndex, 0, SanalSetDuzenleri.Length - 1)];
        // The loop stops at the shorter of the layout and the three slots. An empty slot leaves
        // its layer untouched, so layer i always belongs to slot i.
        for (int i = 0; i < duzen.Length && i < secilen.Count; i++)
            if (secilen[i] is { } k)
            {
                girdi.Katmanlar[i].Girdi = k.Anahtar;
                girdi.Katmanlar[i].Acik = true;
                girdi.Katmanlar[i].Gorunum = new Gorunum
                { ZoomX = duzen[i].Buyukluk, ZoomY = duzen[i].Buyukluk, PanX = duzen[i].Dx, PanY = duzen[i].Dy };
            }
        // Layer changes are made on the returned object first and then applied together in one
        // call.
        await _m.KatmanlariUygulaAsync(girdi);
        return girdi;
    }

    /// <summary>
    /// Parses trimmed text as an int and returns the given fallback on failure. "  720 " gives 720,
    /// "abc" gives the fallback.
    /// </summary>
    private static int Sayi(string s, int vars) => int.TryParse(s.Trim(), out var v) ? v : vars;

    private async void Tamam_Click(object sender, RoutedEventArgs e)
    {
        // The slot number is the selected item of Numara. Each branch either returns early to keep
        // the window open or sets girdi; a null girdi also keeps it open.
        var t = Secili!; var no = (int?)Numara.SelectedItem;
        Girdi? girdi = null;
        switch (t.Anahtar)
        {
            case "video": case "image": case "audio":
                {
                    // Quotes are trimmed so a path pasted with quotes still resolves. A missing
                    // file puts focus back on the path box and adds nothing.
                    var yol = DosyaYolu.Text.Trim().Trim('"');
                    if (!File.Exists(yol)) { DosyaYolu.Focus(); return; }
                    var tur = t.Anahtar == "image" ? GirdiTuru.Image : t.Anahtar == "audio" ? GirdiTuru.Audio : GirdiTuru.Video;
                    var taramali = TaramaliVar.IsChecked == true;
                    // Video is flagged as alpha-free unless the alpha box is ticked; images and
                    // audio are never flagged.
                    bool alfasiz = tur == GirdiTuru.Video && AlfaVar.IsChecked != true;
                    girdi = await _m.GirdiEkleAsync(tur, yol, null, no, null, null, alfasiz,
                        y => { y.Interlaced = taramali; y.Alfali = tur == GirdiTuru.Video && !alfasiz; });
                    // History is updated only after a successful add, so failed paths are not
                    // remembered.
                    if (girdi != null) SonaEkle(t.Anahtar, yol);
                    break;
                }
            case "colour":
                // The radio buttons pick fully transparent colour, the colour bars image, or the
                // typed colour code, in that order of precedence.
                if (RenkSaydam.IsChecked == true) girdi = await _m.GirdiEkleAsync(GirdiTuru.Colour, "#00000000", "Transparent", no);
                else if (RenkCubuk.IsChecked == true) girdi = await _m.GirdiEkleAsync(GirdiTuru.Image, _m.RenkCubuklariYolu(), "Colour Bars", no);
                else girdi = await _m.GirdiEkleAsync(GirdiTuru.Colour, RenkKodu.Text.Trim(), no: no);
                break;
            case "ndi":
                girdi = await AgEkleAsync(no);
                break;
            case "zoom":
                // An empty device name leaves girdi null and the window open.
                if (Aygit.Text.Trim().Length <= 0) break;
                {
                    bool dusuk = NdiDusuk.IsChecked == true, ses = NdiSes.IsChecked == true,
                         psf = NdiPsf.IsChecked == true, tampon = NdiTampon.IsChecked == true;
                    // The device name is used as both source and title; the option flags are
                    // written only when their boxes are ticked.
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.NDI, Aygit.Text.Trim(), Aygit.Text.Trim(), no,
                      ekle: y =>
                      {
                          if (dusuk) MixerMotoru.SecenekYaz(y, "ndi_dusuk", "1");
                          if (ses) MixerMotoru.SecenekYaz(y, "ndi_ses", "1");
                          if (psf) MixerMotoru.SecenekYaz(y, "ndi_psf", "1");
                          if (tampon) MixerMotoru.SecenekYaz(y, "ndi_tampon", "1");
                      });
                    break;
                }
            case "camera":
                if (Aygit.Text.Trim().Length <= 0) break;
                {
                    // Index 0 and any index outside the loaded formats send an empty option
                    // string.
                    var sec = KameraBicim.SelectedIndex > 0 && KameraBicim.SelectedIndex < _kameraBicimleri.Count
                        ? _kameraBicimleri[KameraBicim.SelectedIndex].Item2 : "";
                    // Index 0 is v_none, so no extra audio device is attached.
                    string sesAygit = KameraSes.SelectedIndex <= 0 ? "" :
                        KameraSes.SelectedItem as string ?? "";
                    bool taramali = KameraTaramali.IsChecked == true;
                    // DeckLink kartı
                    if (_decklink.TryGetValue(Aygit.Text.Trim(), out int kartNo))
                        girdi = await _m.GirdiEkleAsync(GirdiTuru.Camera, "decklink:" + kartNo, Aygit.Text.Trim(), no,
                            ekle: y =>
                            {
                                if (sec.Length > 0) MixerMotoru.SecenekYaz(y, "selvabex_dlbicim", sec);
                                y.Interlaced = taramali;
                            });
                    else
                        girdi = await _m.GirdiEkleAsync(GirdiTuru.Camera, Aygit.Text.Trim(), no: no,
                            ekle: y =>
                            {
                                y.GirisSecenekleri = sec;
                                y.EkSesAygiti = sesAygit;
                                y.Interlaced = taramali;
                            });
                    break;
                }
            case "audioinput":
                if (Aygit.Text.Trim().Length <= 0) break;
                {
                    // Index 1 gives the left channel and index 2 the right. Stereo is an empty
                    // string. The channel is applied only to DirectShow devices.
                    string kanal = SesKanaliKutu.SelectedIndex switch { 1 => "L", 2 => "R", _ => "" };
                    var sec = Aygit.Text.Trim();
                    // WASAPI entries pass the stored source string and use the shown label as
                    // title; the channel choice is not applied to them.
                    if (_wasapi.TryGetValue(sec, out var s))        // WASAPI aygıt listesi
                        girdi = await _m.GirdiEkleAsync(GirdiTuru.AudioInput, s, sec, no);
                    else                                            // DirectShow
                        girdi = await _m.GirdiEkleAsync(GirdiTuru.AudioInput, sec, no: no,
                            ekle: y => y.SesKanali = kanal);
                    break;
                }
            case "desktop":
                {
                    string s = "desktop", baslik = Dil.T("gt_desktop");
                    // Options are collected as key=value parts and joined with "&". Frame rate
                    // defaults to 30 when nothing is selected.
                    var parcalar = new List<string> { "framerate=" + (MasaustuFps.SelectedItem ?? "30"),
                        "draw_mouse=" + (MasaustuImlec.IsChecked == true ? "1" : "0") };
                    if (MasaustuPencereSec.IsChecked == true && MasaustuPencere.SelectedItem is string p)
                    {
                        // Window capture uses "title=" plus the window name as source, and the
                        // window name as title.
                        s = "title=" + p; baslik = p;
                    }
                    else
                    {
                        var ekranlar = Core.Engine.EkranPenceresi.Ekranlar();
                        if (ekranlar.Length != 0)
                        {
                            // The screen's bounds become the capture offset and size. A screen at
                            // the right of a 1920x1080 main screen gives "offset_x=1920",
                            // "offset_y=0" and "video_size=1920x1080".
                            var r = ekranlar[Math.Clamp(MasaustuEkran.SelectedIndex, 0, ekranlar.Length - 1)].Bounds;
                            parcalar.Add($"offset_x={r.X}"); parcalar.Add($"offset_y={r.Y}");
                            parcalar.Add($"video_size={r.Width}x{r.Height}");
                            baslik = $"{Dil.T("ekran")} {MasaustuEkran.SelectedIndex + 1}";
                        }
                    }
                    string secenekler = string.Join("&", parcalar);
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.Desktop, s, baslik, no,
                        ekle: y => y.GirisSecenekleri = secenekler);
                    break;
                }
            case "videodelay":
                {
                    // An unselected or out-of-range source returns without adding and keeps the
                    // window open.
                    if (GecikmeKaynak.SelectedIndex < 0 || GecikmeKaynak.SelectedIndex >= _m.Girdiler.Count) return;
                    var kaynak = _m.Girdiler[GecikmeKaynak.SelectedIndex];
                    // Delay is clamped to 40–60000 ms, and unparsable text gives 2000. "10"
                    // becomes 40, "90000" becomes 60000.
                    int ms = Math.Clamp(Sayi(GecikmeMs.Text, 2000), 40, 60000);
                    // The source string is the delayed input's key and the delay joined by "|",
                    // and the title shows the source number and delay.
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.VideoDelay, $"{kaynak.Anahtar}|{ms}",
                        $"{Dil.T("gt_videodelay")} {kaynak.Numara} ({ms} ms)", no);
                    break;
                }
            case "list":
                {
                    var ogeler = ListeOgeleri.Items.Cast<string>().ToList();
                    // An empty list shows a message and keeps the window open.
                    if (ogeler.Count == 0) { KoyuMesaj.Goster(this, Dil.T("liste_bos")); return; }
                    bool taramali = ListeTaramali.IsChecked == true;
                    // The items are passed both joined by "|" as the source and as a separate
                    // list.
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.List, string.Join("|", ogeler), "List", no, liste: ogeler,
                        ekle: y => y.Interlaced = taramali);
                    // Looping is switched on only after a successful add.
                    if (girdi != null && ListeDongu.IsChecked == true) await _m.DonguAsync(girdi, true);
                    break;
                }
            case "title":
                {
                    // Without a selected template nothing is added.
                    if (Sablonlar.SelectedItem is not SablonOgesi s) return;
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.Title, s.Dosya, System.IO.Path.GetFileName(s.Dosya), no);
                    break;
                }
            case "imageseq":
                {
                    // The path must be an existing folder, since a sequence is read from a folder.
                    if (!Directory.Exists(DosyaYolu.Text.Trim())) return;
                    // yazı kültürsüz: "24,5" gibi virgüllü değer FFmpeg'te çözümlenmez (24.5 olmalı)
                    string fps = double.TryParse(DiziFps.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d) && d > 0 && d <= 120
                        ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : "25";
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.ImageSequence, DosyaYolu.Text.Trim(),
                        Path.GetFileName(DosyaYolu.Text.Trim().TrimEnd('\\', '/')), no,
                        ekle: y => y.GirisSecenekleri = "framerate=" + fps);
                    if (girdi != null) SonaEkle("imageseq", DosyaYolu.Text.Trim());
                    break;
                }
            case "powerpoint":
                if (!File.Exists(DosyaYolu.Text.Trim().Trim('"'))) { DosyaYolu.Focus(); return; }
                // The window is disabled while the file is added and re-enabled in finally, even
                // if the add throws.
                IsEnabled = false;
                try { girdi = await _m.GirdiEkleAsync(GirdiTuru.PowerPoint, DosyaYolu.Text.Trim().Trim('"'), no: no); }
                finally { IsEnabled = true; }
                if (girdi != null) SonaEkle("powerpoint", DosyaYolu.Text.Trim().Trim('"'));
                break;
            case "photos":
                // Photos need an existing folder, like image sequences.
                if (!Directory.Exists(DosyaYolu.Text.Trim())) return;
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Photos, DosyaYolu.Text.Trim(), no: no);
                if (girdi != null) SonaEkle("photos", DosyaYolu.Text.Trim());
                break;
            case "stream":
                {
                    var parcalar = new List<string>();
                    // An empty or non-positive value adds no delay option. The value is multiplied
                    // by 1000, so 500 gives max_delay=500000.
                    int tampon = Sayi(AkisTampon.Text, 0);
                    if (tampon > 0) parcalar.Add($"max_delay={tampon * 1000}");
                    if (AkisDusukGecikme.IsChecked == true) { parcalar.Add("fflags=nobuffer"); parcalar.Add("flags=low_delay"); }
                    if (AkisRtspTcp.IsChecked == true) parcalar.Add("rtsp_transport=tcp");
                    // The same option string is used for both SRT and plain URLs.
                    string secenek = string.Join("&", parcalar);
                    if (SrtSecili)
                    {
                        var adres = SrtAdresiOlustur();
                        // The title shows only the port in listener mode, and host:port in caller
                        // mode.
                        string ad = AkisTuru.SelectedIndex == 2 ? "SRT Listener :" + SrtPortu.Text.Trim()
                            : "SRT " + SrtHost.Text.Trim() + ":" + SrtPortu.Text.Trim();
                        girdi = await _m.GirdiEkleAsync(GirdiTuru.Stream, adres, ad, no,
                            ekle: y => y.GirisSecenekleri = secenek);
                        break;
                    }
                    // An empty address leaves girdi null and the window open.
                    if (Adres.Text.Trim().Length <= 0) break;
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.Stream, Adres.Text.Trim(),
                        CikisAyari.GizliAdres(Adres.Text.Trim()), no,
                        ekle: y => y.GirisSecenekleri = secenek);
                    break;
                }
            case "browser":
                {
                    var adres = Adres.Text.Trim();
                    if (adres.Length > 0 && !adres.Contains("://") && !adres.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                        adres = "https://" + adres;       // şemasız adrese https eklenir
                    // Size falls back to 1920x1080, and size options are written only when they
                    // differ from that.
                    int w = Sayi(Genislik.Text, 1920), h = Sayi(Yukseklik.Text, 1080);
                    string css = TarayiciCss.Text.Trim(); bool reklam = ReklamEngel.IsChecked == true;
                    var baslik = MixerMotoru.TarayiciBasligi(adres);
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.Browser, adres, baslik, no, ekle: y =>
                    {
                        if (w != 1920 || h != 1080)
                        {
                            MixerMotoru.SecenekYaz(y, "selvabex_tg", w.ToString());
                            MixerMotoru.SecenekYaz(y, "selvabex_ty", h.ToString());
                        }
                        // Empty CSS is passed as null.
                        MixerMotoru.TarayiciCssYaz(y, css.Length == 0 ? null : css);
                        // A value is written only when the blocking box is unticked; a ticked box
                        // writes nothing.
                        if (!reklam) MixerMotoru.SecenekYaz(y, "selvabex_reklam", "0");
                    });
                    break;
                }
            case "videocall":
                {
                    // The call page is served from the local API port, so the API must be enabled;
                    // otherwise an error is reported and nothing is added.
                    if (!_m.Ayarlar.ApiEtkin) { _m.HataBildir(Dil.T("gt_videocall") + ": Web Controller (API) is off — enable it in Settings."); return; }
                    // The chosen duration is saved to the settings before the room is opened.
                    _m.Ayarlar.AramaSuresiSaat = AramaSaat;
                    // The names of existing inputs are passed in, mapped through
                    // AramaOdalari.OdaAdi.
                    var (oda, hata) = await _m.Odalar.AcAsync(AramaSaat, null,
                        _m.Girdiler.Select(AramaOdalari.OdaAdi).ToList());
                    if (oda is null) { _m.HataBildir(Dil.T("gt_videocall") + ": " + hata); return; }
                    // The input loads a local page on the active API port, with the room and the
                    // return-feed choice in the query string.
                    var adres = $"http://127.0.0.1:{Core.Api.VmixApiSunucusu.EtkinPort}/arama?oda={oda.Oda}&geri={AramaGeriKaynagi}";
                    girdi = await _m.GirdiEkleAsync(GirdiTuru.Browser, adres, $"{Dil.T("gt_videocall")} {oda.Yuva}", no);
                    // If the input could not be added, the room just opened is closed with
                    // OldurAsync.
                    if (girdi is null) await _m.Odalar.OldurAsync(oda.Oda);
                    else
                    {
                        // The room link is copied to the clipboard; clipboard failures are
                        // swallowed so the input stays added.
                        try { System.Windows.Clipboard.SetText(_m.Odalar.Link(oda.Oda) ?? ""); _m.BilgiBildir(Dil.T("call_link_panoda")); } catch { }
                    }
                    if (girdi is not null) _m.AramaGuvenlikDuvariDenetle();
                    break;
                }
            case "virtualset":
                girdi = await SanalSetEkleAsync(no); break;
            case "telestrator":
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Telestrator, "", Dil.T("gt_telestrator"), no); break;
            case "mix":
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Mix, "", "Mix", no); break;
            case "blank":
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Blank, "", no: no); break;
            case "output":
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Output, "", "Output", no); break;
            case "preview":
                girdi = await _m.GirdiEkleAsync(GirdiTuru.Preview, "", "Preview", no); break;
        }
        // Closing only on success keeps the form filled in after a failed add so the user can
        // retry.
        if (girdi != null) { DialogResult = true; Close(); }
    }

    // ---- NDI YAYINLARI KUTUSU ----
    /// <summary>Ağ sayfasındaki bir kaynak kutusu (NDI, OMT, ekran ya da pencere).</summary>
    private sealed class AgOge
    {
        /// <summary>
        /// Tur and Ad joined with "|", for example "NDI|Cam 1". AgYenileAsync uses it to match
        /// discovered sources with existing boxes.
        /// </summary>
        public string Anahtar => Tur + "|" + Ad;
        public string Tur = "", Ad = "";
        /// <summary>
        /// Screen index for "EKRAN" boxes. Discovered network sources store -1.
        /// </summary>
        public int Ekran;
        public System.Windows.Controls.Border Kutu = null!;
        public System.Windows.Controls.Image Resim = null!;
    }
    /// <summary>
    /// Opens the network page. The previewer and timer are created on first use, the window-title
    /// list is filled once, and each call restarts the timer and refreshes at once.
    /// </summary>
    private void AgSayfasiAc()
    {
        _ag ??= new Core.Engine.AgKaynakOnizleyici(_m.Motor.MotorKlasoru);
        if (AgFps.ItemsSource == null) { AgFps.ItemsSource = new[] { "15", "25", "30", "50", "60" }; AgFps.SelectedItem = "30"; }
        if (AgPencere.ItemsSource == null) AgPencere.ItemsSource = MixerMotoru.PencereBasliklari();
        if (_agZaman == null)
        {
            _agZaman = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Ticks run on the UI thread; the in-progress flag in AgYenileAsync drops a tick that
            // arrives while a refresh is still running.
            _agZaman.Tick += async (_, _) => await AgYenileAsync();
            // Pencere kapanınca önizleyici de kapatılır
            Closed += (_, _) => { _agZaman?.Stop(); var a = _ag; _ag = null; if (a != null) _ = Task.Run(a.Dispose); };
        }
        _agZaman.Start();
        _ = AgYenileAsync();
    }
    /// <summary>
    /// Only the timer is stopped; the previewer and boxes are kept for the next visit.
    /// </summary>
    private void AgSayfasiKapat() => _agZaman?.Stop();
    private async void AgYenile_Click(object sender, RoutedEventArgs e)
    {
        // Reloads window titles as well as the network and screen sources.
        AgPencere.ItemsSource = MixerMotoru.PencereBasliklari();
        await AgYenileAsync();
    }
    /// <summary>NDI/OMT + ekranları listeye ekler; gelenler eklenir, gidenler silinir.</summary>
    private async Task AgYenileAsync()
    {
        // Skips when a refresh is already running, when the previewer is gone after close, or when
        // the page is hidden.
        if (_agYenileniyor || _ag == null || PanelAg.Visibility != Visibility.Visible) return;
        _agYenileniyor = true;
        try
        {
            // İsimler: NDI bulucudan, OMT ağdan; ekranlar yerelden
            var ndi = await _m.NdiKaynaklariAsync();
            var omt = await _m.OmtKaynaklariAsync();
            var ekranlar = Core.Engine.EkranPenceresi.Ekranlar();
            // The wanted list is built first, then compared with _agOgeler by the Tur|Ad key, so
            // existing boxes keep their place and their last frame.
            var istenen = new List<(string tur, string ad, int ekran)>();
            istenen.AddRange(ndi.Select(x => ("NDI", x, -1)));
            istenen.AddRange(omt.Select(x => ("OMT", x, -1)));
            istenen.AddRange(ekranlar.Select((e, i) => ("EKRAN", $"{Dil.T("ekran")} {i + 1}  ({e.Bounds.Width}x{e.Bounds.Height})", i)));
            // Gidenler (artık listede yok)
            foreach (var o in _agOgeler.Where(o => !istenen.Any(x => x.tur + "|" + x.ad == o.Anahtar)).ToList())
            {
                // The box is the button's content, so its parent button is removed from the panel;
                // the box itself is the fallback.
                AgKutular.Children.Remove(o.Kutu.Parent as System.Windows.FrameworkElement ?? o.Kutu);
                _agOgeler.Remove(o);
                // A vanished selection is cleared so AgEkleAsync cannot add a source that is gone.
                if (ReferenceEquals(_agSecili, o)) _agSecili = null;
            }
            // Gelenler
            foreach (var (tur, ad, ekran) in istenen)
                if (!_agOgeler.Any(o => o.Anahtar == tur + "|" + ad)) AgKutuEkle(tur, ad, ekran);
            // Pencere seçiliyse kutu seçimi onu ezmesin
            if (_agSecili == null && AgPencere.SelectedItem == null)
                AgSec(_agOgeler.FirstOrDefault(o => o.Tur is "NDI" or "OMT") ?? _agOgeler.FirstOrDefault(o => o.Tur == "EKRAN"));
            // önizlemeler
            _ag.Temizle(ndi, omt);
            // Local copies keep the worker thread off fields the UI thread may change, including
            // _ag being set to null on close.
            var ag = _ag;
            var liste = _agOgeler.ToList();
            // kareler arka planda alınır
            var kareler = await Task.Run(() => liste.Select(o =>
            {
                // Each frame is fetched by type. A screen index past the current screen count
                // gives no frame.
                System.Windows.Media.Imaging.BitmapSource? kare = o.Tur switch
                {
                    "NDI" => ag.NdiKare(o.Ad),
                    "OMT" => ag.OmtKare(o.Ad),
                    "EKRAN" => o.Ekran < ekranlar.Length ? Core.Engine.AgKaynakOnizleyici.EkranKare(ekranlar[o.Ekran].Bounds) : null,
                    _ => null,
                };
                return (o, kare);
            }).ToList());
            // Back on the UI thread the frames are applied; a null frame leaves the previous image
            // in place.
            foreach (var (o, kare) in kareler)
                if (kare != null) o.Resim.Source = kare;
        }
        catch (Exception ex) { Gunluk.Yaz("Girdi Ekle › NDI/OMT: " + ex.Message); }
        finally { _agYenileniyor = false; }
    }
    /// <summary>
    /// Builds a clickable 208x117 preview tile for one source and adds it to both _agOgeler and
    /// AgKutular.
    /// </summary>
    private void AgKutuEkle(string tur, string ad, int ekran)
    {
        var resim = new System.Windows.Controls.Image { Width = 208, Height = 117, Stretch = System.Windows.Media.Stretch.Uniform };
        var alan = new System.Windows.Controls.Grid { Width = 208, Height = 117, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 12, 14)) };
        // A type glyph sits under the image, so it shows until the first frame arrives.
        alan.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = tur == "EKRAN" ? "\uE7F4" : "\uE714",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("Simge"),
            FontSize = 28, Foreground = (System.Windows.Media.Brush)FindResource("Text2"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        alan.Children.Add(resim); // üzerine oturtulsun
        // The top-left badge names the source type, with a fixed colour for each of NDI, OMT and
        // screens.
        var etiket = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(
                    tur switch { "NDI" => "#2F7BE8", "OMT" => "#8E3BA8", _ => "#03874D" })),
            CornerRadius = new CornerRadius(2), Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(5),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = tur == "EKRAN" ? Dil.T("ekran").ToUpper() : tur, FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            }
        };
        alan.Children.Add(etiket);
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(alan);
        // Long names are cut with an ellipsis; the tooltip shows the full name.
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = ad, Width = 208, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 0), ToolTip = ad });
        var kutu = new System.Windows.Controls.Border
        {
            Child = panel, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(2),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Background = (System.Windows.Media.Brush)FindResource("Alan"), Cursor = System.Windows.Input.Cursors.Hand
        };
        var o = new AgOge { Tur = tur, Ad = ad, Ekran = ekran, Kutu = kutu, Resim = resim };
        var dugme = new System.Windows.Controls.Button { Content = kutu, Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
        // A template with only a ContentPresenter removes the default button look and leaves the
        // box as the whole visual.
        dugme.Template = new ControlTemplate(typeof(System.Windows.Controls.Button))
        { VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) };
        // The id uses the screen index for screens and, for other types, the count of that type
        // before this box is added. The third NDI box gets "ag_NDI_2".
        AutomationProperties.SetAutomationId(dugme, $"ag_{tur}_{(tur == "EKRAN" ? ekran : _agOgeler.Count(x => x.Tur == tur))}");
        AutomationProperties.SetName(dugme, tur + " " + ad);
        dugme.Click += (_, _) => AgSec(o);
        // Double-click selects the box and then runs the same add path as the confirm button.
        dugme.MouseDoubleClick += (_, e) => { AgSec(o); Tamam_Click(dugme, e); };
        _agOgeler.Add(o);
        AgKutular.Children.Add(dugme);
    }
    /// <summary>
    /// Marks o as the chosen source, or none for null, and highlights only its border.
    /// </summary>
    private void AgSec(AgOge? o)
    {
        _agSecili = o;
        foreach (var x in _agOgeler) x.Kutu.BorderBrush = ReferenceEquals(x, o)
            ? (System.Windows.Media.Brush)FindResource("Vurgu") : System.Windows.Media.Brushes.Transparent;
        // The window combo is cleared with its handler detached, so its change event does not
        // replace the box just chosen.
        if (o != null && AgPencere.SelectedItem != null)
        { // çifte seçimi önle
            AgPencere.SelectionChanged -= AgPencere_SelectionChanged;
            AgPencere.SelectedItem = null;
            AgPencere.SelectionChanged += AgPencere_SelectionChanged;
        }
    }
    private void AgPencere_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a window title clears any box highlight and makes a standalone "PENCERE" entry.
        // It is not added to _agOgeler, so refreshes never remove it.
        if (AgPencere.SelectedItem is string baslik)
        {
            AgSec(null);
            _agSecili = new AgOge { Tur = "PENCERE", Ad = baslik, Kutu = new(), Resim = new() };
        }
    }
    /// <summary>
    /// Adds the source held in _agSecili; with nothing chosen it returns null and the window stays
    /// open.
    /// </summary>
    private async Task<Girdi?> AgEkleAsync(int? no)
    {
        var o = _agSecili;
        if (o == null) return null;
        switch (o.Tur)
        {
            case "NDI":
                {
                    // The checkbox states are read before the await; the callback writes the
                    // options only when ticked.
                    bool dusuk = AgNdiDusuk.IsChecked == true, ses = AgNdiSes.IsChecked == true;
                    return await _m.GirdiEkleAsync(GirdiTuru.NDI, o.Ad, "NDI " + o.Ad, no,
                        ekle: y => { if (dusuk) MixerMotoru.SecenekYaz(y, "ndi_dusuk", "1"); if (ses) MixerMotoru.SecenekYaz(y, "ndi_ses", "1"); });
                }
            case "OMT":
                    return await _m.GirdiEkleAsync(GirdiTuru.OMT, o.Ad, "OMT " + o.Ad, no);
            default: // EKRAN / PENCERE — masaüstü alma
                {
                    // Screen and window capture use the same key=value options as the desktop
                    // branch in Tamam_Click, joined with "&".
                    var parcalar = new List<string> { "framerate=" + (AgFps.SelectedItem ?? "30"),
                        "draw_mouse=" + (AgImlec.IsChecked == true ? "1" : "0") };
                    string s = "desktop", baslik = Dil.T("gt_desktop");
                    if (o.Tur == "PENCERE") { s = "title=" + o.Ad; baslik = o.Ad; }
                    else
                    {
                        var ekranlar = Core.Engine.EkranPenceresi.Ekranlar();
                        // The screen list is read again at add time and the stored index is
                        // clamped to it, so a box for a screen that has since gone maps to the
                        // last one.
                        var r = ekranlar[Math.Clamp(o.Ekran, 0, Math.Max(0, ekranlar.Length - 1))].Bounds;
                        parcalar.Add($"offset_x={r.X}"); parcalar.Add($"offset_y={r.Y}");
                        parcalar.Add($"video_size={r.Width}x{r.Height}");
                        baslik = $"{Dil.T("ekran")} {o.Ekran + 1}";
                    }
                    string secenekler = string.Join("&", parcalar);
                    return await _m.GirdiEkleAsync(GirdiTuru.Desktop, s, baslik, no, ekle: y => y.GirisSecenekleri = secenekler);
                }
        }
    }
}
