/*
 * Saves the mixer's inputs, transitions, overlays, master audio and project settings to an
 * indented JSON preset file, and loads such a file back while relinking moved media and remapping
 * input keys. Olustur builds the snapshot that Kaydet writes, that PaketKaydet rewrites into a
 * portable folder with a Media subfolder, and that Imza hashes to detect unsaved changes. AcAsync
 * parses a preset, or converts one through VmixPresetIceAktarici, and clears the mixer unless
 * adding. It then creates each input and resolves cross-input references in later passes, once
 * every new key is known. Kaydet and a full load both finish by updating the recent list and
 * calling Kaydedildi, which stores the process-wide signature that Degisti compares against.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CynoBex.Core.Api;
using System.IO;

namespace CynoBex.Core.Mixer;

/// <summary>Preset (.ikramix) kaydetme ve geri yükleme işlemleri.</summary>
public static class PresetYoneticisi
{
    /// <summary>
    /// Kaydet enforces this extension and PaketKaydet names its bundle file with it. Kaydet
    /// compares it case-insensitively, so "Show.IKRAMIX" is kept as is.
    /// </summary>
    public const string Uzanti = ".ikramix";
    /// <summary>
    /// These options apply to written files only. Imza serializes with default options, so the
    /// signature is taken over compact JSON and does not depend on this formatting.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new() { WriteIndented = true };

    /// <summary>
    /// The path is computed on each access under the user's Documents folder, and nothing here
    /// creates the folder.
    /// </summary>
    public static string VarsayilanKlasor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CynoBex", "Presets");

    /// <summary>
    /// List and dictionary fields are rebuilt as new collections, though their elements are shared.
    /// Empty BaslikPresetleri and KanalSes are stored as null. BusMikser keys are turned into
    /// strings, and AcAsync reads back only one-character keys. The counter duration is stored in
    /// seconds. Program and Onizleme hold the selected input's Numara, or 0 when nothing is
    /// selected.
    /// </summary>
    public static PresetDosyasi Olustur(MixerMotoru m) => new()
    {
        Girdiler = [.. m.Girdiler.Select(g => new PresetGirdi
        {
            Tur = g.Tur, Kaynak = g.Kaynak, Baslik = g.Baslik,
            AlfaYoksay = g.AlfaYoksay, KareGecikmesi = g.KareGecikmesi,
            Interlaced = g.Interlaced, Deinterlace = g.Deinterlace,
            GirisSecenekleri = g.GirisSecenekleri, EkSesAygiti = g.EkSesAygiti,
            SesKanali = g.SesKanali, SesGecikmeMs = g.SesGecikmeMs,
            SesIsleme = g.SesIsleme.Kopya(),
            MikserdeGoster = g.MikserdeGoster, MixProgram = g.MixProgram,
            MixOnizleme = g.MixOnizleme, Kategori = g.Kategori, Ses = g.Ses, SesAcik = g.SesAcik,
            OtomatikSes = g.OtomatikSes, KazancDb = g.KazancDb, Denge = g.Denge,
            Dongu = g.Dongu, OtomatikOynat = g.OtomatikOynat, OtomatikDuraklat = g.OtomatikDuraklat,
            OtomatikBasaSar = g.OtomatikBasaSar, GoEylemi = g.GoEylemi, Gorunum = g.Gorunum.Kopya(),
            Liste = [.. g.Liste], Tetikleyiciler = [.. g.Tetikleyiciler],
            Katmanlar = [.. g.Katmanlar], EfektYuvalari = [.. g.EfektYuvalari],
            Buslar = g.Buslar,
            BaslikPresetleri = g.BaslikPresetleri.Count > 0
                ? [.. g.BaslikPresetleri.Select(d => new Dictionary<string, string>(d))] : null,
            BusMikser = g.BusMikser.ToDictionary(x => x.Key.ToString(), x => x.Value),
            KanalSes = g.KanalSes.Count > 0 ? new Dictionary<string, double>(g.KanalSes) : null,
            MultiCorder = g.MultiCorder, PtzAdres = g.PtzAdres, PtzUst = g.PtzUst,
            PtzPreset = g.PtzPreset, Anahtar = g.Anahtar, Alanlar = [.. g.Alanlar], Hiz = g.Hiz,
            Daraltik = g.Daraltik, HizCubugu = g.HizCubugu, OtomatikSonraki = g.OtomatikSonraki, OtomatikIlk = g.OtomatikIlk, ResimAraligiSn = g.ResimAraligiSn,
            ResimEfekt = g.ResimEfekt, ResimEfektMs = g.ResimEfektMs, IsaretGiris = g.IsaretGiris, IsaretCikis = g.IsaretCikis,
            TarayiciFare = g.TarayiciFare, TarayiciKlavye = g.TarayiciKlavye, MixSadeceCikis = g.MixSadeceCikis,
            TallyCom = g.TallyCom, TallyNo = g.TallyNo, PtzTur = g.PtzTur, PtzTally = g.PtzTally, PtzKucukResim = g.PtzKucukResim,
            KatmanlariDuzlestir = g.KatmanlariDuzlestir,
            TiklamaEylemi = g.TiklamaEylemi,
            EnBoy = g.EnBoy, ListeIndex = g.ListeIndex, BaslikPresetSirasi = g.BaslikPresetSirasi,
            SayacSureSn = g.Sayac.Sure.TotalSeconds
        })],
        Gecisler = [.. m.Gecisler.Select(x => new GecisAyari { Efekt = x.Efekt, SureMs = x.SureMs })],
        Overlayler = [.. m.Overlayler.Select(OverlayKaydi)],
        Program = m.Durum.Program?.Numara ?? 0,
        Onizleme = m.Durum.Onizleme?.Numara ?? 0,
        MasterSes = m.Durum.MasterSes,
        MasterSesAcik = m.Durum.MasterSesAcik,
        Ayarlar = AyarlariTopla(m)
    };

    /// <summary>Projeyle birlikte kaydedilen ayarları toplar.</summary>
    private static JsonObject? AyarlariTopla(MixerMotoru m)
    {
        // DurumuAyarlaraYaz runs first, so the JSON from ProjeyeYaz is built after the mixer has
        // written its state into Ayarlar. Because Olustur calls this, so do Imza, Kaydet and
        // PaketKaydet.
        m.DurumuAyarlaraYaz();
        return m.Ayarlar.ProjeyeYaz();
    }

    /// <summary>Overlay kanalının durumunu preset kaydına çevirir — kayıt ile
    /// geri yükleme (<see cref="OverlayUygula"/>) aynı alanları kullanır.</summary>
    public static PresetOverlay OverlayKaydi(OverlayKanali o) => new()
    {
        Numara = o.Numara, Efekt = o.Efekt, EfektSureMs = o.EfektSureMs, SureMs = o.SureMs,
        Alfa = o.Alfa, Pip = o.Pip, PipZoom = o.PipZoom, PipX = o.PipX, PipY = o.PipY,
        PipZoomX = o.PipZoomX, PipZoomY = o.PipZoomY, Donme = o.Donme,
        KirpX1 = o.KirpX1, KirpY1 = o.KirpY1, KirpX2 = o.KirpX2, KirpY2 = o.KirpY2,
        Kenarlik = o.Kenarlik, KenarRengi = o.KenarRengi, KenarKalinlik = o.KenarKalinlik
    };

    /// <summary>
    /// Reverses OverlayKaydi for every field except Numara. AcAsync uses Numara only to pick the
    /// target channel, so a record never moves to another channel.
    /// </summary>
    public static void OverlayUygula(OverlayKanali o, PresetOverlay po)
    {
        o.Efekt = po.Efekt;
        o.EfektSureMs = po.EfektSureMs;
        o.SureMs = po.SureMs;
        o.Alfa = po.Alfa;
        o.Pip = po.Pip;
        o.PipZoom = po.PipZoom;
        o.PipX = po.PipX;
        o.PipY = po.PipY;
        o.PipZoomX = po.PipZoomX;
        o.PipZoomY = po.PipZoomY;
        o.Donme = po.Donme;
        o.KirpX1 = po.KirpX1;
        o.KirpY1 = po.KirpY1;
        o.KirpX2 = po.KirpX2;
        o.KirpY2 = po.KirpY2;
        o.Kenarlik = po.Kenarlik;
        // A preset without a border colour gives null here. White is used instead, so the channel
        // never holds a null colour.
        o.KenarRengi = po.KenarRengi ?? "#FFFFFF";
        o.KenarKalinlik = po.KenarKalinlik;
    }

    /// <summary>
    /// A path that VmixPresetIceAktarici recognises gets its extension swapped, so the imported
    /// source file is not overwritten. Any other path lacking the extension gets it appended, e.g.
    /// "show" becomes "show.ikramix" and "show.json" becomes "show.json.ikramix".
    /// </summary>
    public static void Kaydet(MixerMotoru m, string yol)
    {
        if (VmixPresetIceAktarici.VmixMi(yol))
            yol = Path.ChangeExtension(yol, Uzanti); // vMix .vmix → .ikramix
        else if (!yol.EndsWith(Uzanti, StringComparison.OrdinalIgnoreCase)) yol += Uzanti;
        // GetFullPath comes first so that a bare file name still yields its directory.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        File.WriteAllText(yol, JsonSerializer.Serialize(Olustur(m), Js));
        // These steps run only after the file is written. If writing throws, the recent list, the
        // stored settings and the signature stay unchanged. Kaydedildi comes last, so Degisti
        // reports false right after a save.
        m.Ayarlar.SonPreset = Path.GetFullPath(yol);
        SonaEkle(m, m.Ayarlar.SonPreset);
        m.Ayarlar.Kaydet();
        Kaydedildi(m);
    }

    /// <summary>
    /// Keeps a most-recent-first list of at most 10 paths, with case-insensitive duplicates
    /// removed. Example: with 10 entries, re-adding the 4th moves it to the front and the count
    /// stays 10. Adding a new path makes 11, and the last (oldest) entry is trimmed.
    /// </summary>
    public static void SonaEkle(MixerMotoru m, string yol)
    {
        m.Ayarlar.SonPresetler.RemoveAll(x => x.Equals(yol, StringComparison.OrdinalIgnoreCase));
        m.Ayarlar.SonPresetler.Insert(0, yol);
        if (m.Ayarlar.SonPresetler.Count > 10)
            m.Ayarlar.SonPresetler.RemoveRange(10, m.Ayarlar.SonPresetler.Count - 10);
    }

    /// <summary>Projeyi taşınabilir hale getirir — tüm medyayı preset yanında bir
    /// Media klasörüne kopyalar. Karşı tarafa "preset + Media" iletilir, kendi
    /// bilgisayarında yüklenir; eksik medya kalmaz.</summary>
    public static string? PaketKaydet(MixerMotoru m, string klasor)
    {
        // Returns null on success and a "⚠ "-prefixed message on any exception. Files copied
        // before a failure remain in the folder.
        try
        {
            string medya = Path.Combine(klasor, "Media");
            Directory.CreateDirectory(medya);
            var kopyalanan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Copies one file into Media and returns its new path. Paths that are not existing
            // files, such as stream URLs, device names or missing files, come back unchanged. A
            // file already copied in this call, keyed by full path, returns its earlier target.
            string MedyayaKopyala(string kaynak)
            {
                if (!File.Exists(kaynak)) return kaynak;
                string tam = Path.GetFullPath(kaynak);
                if (kopyalanan.TryGetValue(tam, out var onceki)) return onceki;
                string hedef = Path.Combine(medya, Path.GetFileName(kaynak));
                // Only targets handed out during this call are checked, with suffixes from _2
                // upward. Example: C:\a\clip.mp4 then D:\b\clip.mp4 become Media\clip.mp4 and
                // Media\clip_2.mp4.
                for (int i = 2; kopyalanan.Values.Any(v => v.Equals(hedef, StringComparison.OrdinalIgnoreCase)); i++)
                    hedef = Path.Combine(medya, Path.GetFileNameWithoutExtension(kaynak) + "_" + i + Path.GetExtension(kaynak));
                // An existing target is kept and not overwritten. Two different sources with the
                // same file name in different folders get distinct Media file names.
                if (!File.Exists(hedef)) File.Copy(kaynak, hedef);
                kopyalanan[tam] = hedef;
                return hedef;
            }
            // Olustur returns fresh entries, so rewriting Kaynak and Liste below changes only the
            // bundle, never the running inputs.
            var dosya = Olustur(m);
            foreach (var pg in dosya.Girdiler)
            {
                // TrimEnd is needed because GetFileName of "C:\shows\pics\" is empty, which would
                // place the images directly in Media. With it, the folder goes to Media\pics. Only
                // top-level files are copied.
                if (Directory.Exists(pg.Kaynak)
                    && (pg.Tur == GirdiTuru.Photos || pg.Tur == GirdiTuru.ImageSequence))
                {
                    // resim dizisi — resimler ayrı bir alt klasöre
                    // (hepsi Media kökünde olsa ad çakışırdı)
                    string alt = Path.Combine(medya, Path.GetFileName(
                        pg.Kaynak.TrimEnd('\\', '/')));
                    Directory.CreateDirectory(alt);
                    foreach (var f in Directory.GetFiles(pg.Kaynak))
                    {
                        string h = Path.Combine(alt, Path.GetFileName(f));
                        // An image already present in the subfolder is left as is.
                        if (!File.Exists(h)) File.Copy(f, h);
                    }
                    pg.Kaynak = alt;
                }
                else
                {
                    // All other sources go through MedyayaKopyala, so sources that are not files
                    // keep their stored value.
                    pg.Kaynak = MedyayaKopyala(pg.Kaynak);
                }
                // Each list item is handled the same way, and an item that is not an existing file
                // stays as stored.
                pg.Liste = [.. pg.Liste.Select(MedyayaKopyala)];
            }
            // The bundle reuses the last saved project's name, or "cynoBex" if nothing has been
            // saved yet. It does not update SonPreset or the saved signature.
            File.WriteAllText(Path.Combine(klasor,
                (string.IsNullOrEmpty(m.Ayarlar.SonPreset)
                    ? "cynoBex" : Path.GetFileNameWithoutExtension(m.Ayarlar.SonPreset))
                + Uzanti), JsonSerializer.Serialize(dosya, Js));
            // The caller receives null on success.
            return null;
        }
        catch (Exception ex)
        {
            return "⚠ " + ex.Message;
        }
    }

    // ---- Değişiklik izleme: kaydedilmemiş değişiklikleri bulmak için ----

    /// <summary>Mikser durumunun imzası — kaydedilen hal ile şimdiki hali
    /// karşılaştırmak için kullanılır (Program/Önizleme hariç).</summary>
    public static string Imza(MixerMotoru m)
    {
        // The result is a SHA1 over the UTF-8 JSON bytes, returned as a 40-character uppercase hex
        // string. Olustur returns a fresh object, so zeroing these two fields does not touch the
        // mixer. A change in a field that Olustur does not copy leaves the signature unchanged.
        var d = Olustur(m);
        d.Program = 0;
        d.Onizleme = 0; // gezinmekle değiştirilen kalmaz
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            JsonSerializer.SerializeToUtf8Bytes(d)));
    }

    /// <summary>
    /// A single static value is shared by every mixer in the process. It starts as "", which no
    /// 40-character hash equals, so Degisti is true for a mixer with inputs until the first
    /// Kaydedildi. KaydedilmediIsaretle sets "\0" for the same effect.
    /// </summary>
    private static string _sonImza = "";
    /// <summary>
    /// Called after a save and after a full load. Add-mode loads do not call it.
    /// </summary>
    public static void Kaydedildi(MixerMotoru m) => _sonImza = Imza(m);

    /// <summary>Boş (hiç girdisiz) mikser değişmiş sayılmaz.</summary>
    public static bool Degisti(MixerMotoru m) => m.Girdiler.Count > 0 && Imza(m) != _sonImza;

    /// <summary>Mikseri kaydedilmemiş olarak işaretler.</summary>
    public static void KaydedilmediIsaretle() => _sonImza = "\0";

    /// <summary>Preset'in kullandığı dosyaların envanteri (yol + boyut) —
    /// taşımadan önce başka bilgisayarda eksikler bu listeye bakılarak
    /// bulunur.</summary>
    public static List<(string yol, long boyut)> PaketDosyalari(MixerMotoru m)
    {
        // Built from the live inputs rather than a preset snapshot. Only existing files are
        // listed, each once by case-insensitive path, with its size at call time. An error reading
        // one path is swallowed, so one bad entry does not stop the inventory.
        var liste = new List<(string yol, long boyut)>();
        void Ekle(string y)
        {
            try
            {
                if (File.Exists(y) && !liste.Any(x => x.yol.Equals(y, StringComparison.OrdinalIgnoreCase)))
                    liste.Add((y, new FileInfo(y).Length));
            }
            catch { }
        }
        foreach (var g in m.Girdiler)
        {
            // Uses the same folder rule as PaketKaydet: only photo and image-sequence folders are
            // expanded, and only one level deep.
            if (Directory.Exists(g.Kaynak)
                && (g.Tur == GirdiTuru.Photos || g.Tur == GirdiTuru.ImageSequence))
            {
                foreach (var f in Directory.GetFiles(g.Kaynak)) Ekle(f);
            }
            else Ekle(g.Kaynak);
            foreach (var ek in g.Liste) Ekle(ek);
        }
        return liste;
    }

    /// <summary>Bir preset dosyasını açar ve tüm kanal/girdileri yükler.
    /// ekle=true → yalnızca girdiler eklenir; ayarlar, geçişler, overlay'ler ve
    /// program/önizleme korunur.</summary>
    /// <param name="eksikBul">Kaynak dosya bulunamazsa çağrılır; dosyanın yeni
    /// yolunu döndürür, bu girdiyi atlamak için null, hepsini atlamak için "".</param>
    public static async Task<string?> AcAsync(MixerMotoru m, string yol, bool ekle = false,
                                              Func<string, string?>? eksikBul = null)
    {
        // Returns null on success or an error text otherwise. These checks and the parsing come
        // before TemizleAsync, so a missing or unreadable file leaves the current mixer as it was.
        if (!File.Exists(yol)) return "Preset not found";
        PresetDosyasi? p;
        try
        {
            p = VmixPresetIceAktarici.VmixMi(yol)
                ? VmixPresetIceAktarici.Donustur(yol)
                : JsonSerializer.Deserialize<PresetDosyasi>(File.ReadAllText(yol));
        }
        catch (Exception ex) { return "Preset load error: " + ex.Message; }
        // Deserialize returns null when the file holds the JSON literal null.
        if (p is null) return "Preset load error";

        // Uzak API isteğiyle ağ yolundan açılan preset: tetikleyiciler uzaktan
        // yüklenmiş olarak işaretlenir.
        bool uzaktanAg = FonksiyonYonlendirici.Uzaktan.Value && ApiGuvenlik.AgYolu(yol);
        // SendKeys tetikleyicileri sessizce yutulmaz; günlüğe yazılır.
        foreach (var g in p.Girdiler)
            foreach (var t in g.Tetikleyiciler ?? [])
                if (t is not null && (t.Fonksiyon ?? "").Trim().Equals("SendKeys",
                        StringComparison.OrdinalIgnoreCase))
                    Gunluk.Yaz($"Preset {Path.GetFileName(yol)}: '{g.Baslik}' girdisinde SendKeys tetikleyicisi ({t.Olay})"
                             + (uzaktanAg ? " — API ile ağdan açıldı, çalıştırılmayacak" : ""));
        // projenin kendi "ayarlar" nesnesi paketten geri yüklenir
        bool ayarVar = !ekle && !uzaktanAg && p.Ayarlar is not null;

        // In add mode the existing inputs stay and the new ones are appended.
        if (!ekle) await m.TemizleAsync();
        if (ayarVar)
        {
            // A failure here is logged and ayarVar is reset, so the later settings step is skipped
            // while the inputs still load.
            try { m.Ayarlar.ProjedenAl(p!.Ayarlar!, FonksiyonYonlendirici.Uzaktan.Value); }
            catch (Exception ex) { Gunluk.Yaz("Projenin ayarları okunamadı: " + ex.Message); ayarVar = false; }
        }

        // klasorEslesme maps a missing file's old folder to the folder the user picked, so other
        // files from that folder relink without another prompt. hepsiniAtla stops all prompts once
        // the user chooses to skip everything.
        var klasorEslesme = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool hepsiniAtla = false;
        // Preset taşınınca dosya yolları değişebilir (sürücü harfi farklı)
        string? YolCoz(string y)
        {
            // Some values are returned unchanged: blanks, existing files or folders, anything
            // containing "://", values starting with "#", and relative paths. For the rest, the
            // lookup tries the remembered folder, then the preset's own folder, then its Media
            // subfolder (the PaketKaydet layout). Example: preset E:\show\x.ikramix referencing a
            // missing C:\clips\a.mp4 tries E:\show\a.mp4, then E:\show\Media\a.mp4.
            if (string.IsNullOrWhiteSpace(y) || File.Exists(y) || Directory.Exists(y)
                || y.Contains("://") || y.StartsWith("#")) return y;
            if (!Path.IsPathRooted(y)) return y;
            string dizin = Path.GetDirectoryName(y) ?? "";
            if (klasorEslesme.TryGetValue(dizin, out var yeniKlasor)) // aynı klasöre bir kez sor
            {
                var aday = Path.Combine(yeniKlasor, Path.GetFileName(y));
                if (File.Exists(aday)) return aday;
            }
            var yaninda = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(yol))!, Path.GetFileName(y));
            if (File.Exists(yaninda)) return yaninda;
            var media = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(yol))!, "Media", Path.GetFileName(y));
            if (File.Exists(media)) return media;
            // A null result drops the input when its type is relinked, or drops the item from a
            // list.
            if (hepsiniAtla || eksikBul is null) return null;
            var secilen = eksikBul(y); // "" = hepsini atla, null = bu girdiyi atla
            if (secilen == "") { hepsiniAtla = true; return null; }
            // The folder is remembered only when the chosen file exists, but the chosen path is
            // returned either way.
            if (secilen is not null && File.Exists(secilen))
                klasorEslesme[dizin] = Path.GetDirectoryName(secilen)!;
            return secilen;
        }

        // kaydedilmiş Guid'ler yeni oturumda yeniden üretilir — eşleme buna göre.
        var eslesme = new Dictionary<Guid, Guid>();
        // Rewrites "Input:<key>" references to the key the same input received in this session;
        // Substring(6) skips "Input:". Any other value, an unparsable key, or the key of an input
        // that was not loaded stays unchanged.
        string KaynakEsle(string k)
        {
            if (!k.StartsWith("Input:") || !Guid.TryParse(k.Substring(6), out var eski)
                || !eslesme.TryGetValue(eski, out var yeni)) return k;
            return "Input:" + yeni.ToString();
        }
        // Pairs each preset entry with its created input. Later passes use these pairs to fix
        // references that may point forward in the file.
        var eklenen = new List<(PresetGirdi pg, Girdi g)>();
        foreach (var pg in p.Girdiler)
        {
            // The RenkCubuklari marker is replaced with the mixer's local path before the input is
            // created.
            if (pg.Kaynak == VmixPresetIceAktarici.RenkCubuklari) pg.Kaynak = m.RenkCubuklariYolu();
            // Only these types are relinked and skipped when missing; other types keep their
            // stored path as is. A List is relinked item by item below (its source may be a
            // '|'-joined path list).
            if (pg.Tur is GirdiTuru.Video
                or GirdiTuru.Audio or GirdiTuru.PowerPoint)
            {
                // Only a null from YolCoz skips the input. A picked path that does not exist is
                // still passed on to GirdiEkleAsync.
                var yeni = YolCoz(pg.Kaynak);
                if (yeni is null) continue; // kullanıcı dosyayı bulmadı, atla
                pg.Kaynak = yeni;
            }
            // Unresolved list items are removed, but the input is still created with the remaining
            // items.
            if (pg.Liste is { Count: > 0 })
                pg.Liste = pg.Liste.Select(YolCoz).Where(x => x is not null).Select(x => x!).ToList();
            // A duplicate key is cleared when adding, so the mixer assigns a new key. The old key
            // is still mapped in eslesme to the new one.
            var eskiAnahtar = pg.Anahtar;
            if (ekle && pg.Anahtar != Guid.Empty && m.Girdiler.Any(x => x.Anahtar == pg.Anahtar))
                pg.Anahtar = Guid.Empty; // ekleme: aynı anahtar yinelenmesin
            // The callback applies the saved key and basic options, replacing null strings with
            // "".
            var g = await m.GirdiEkleAsync(pg.Tur, pg.Kaynak, pg.Baslik,
                liste: pg.Liste is { Count: > 0 } ? pg.Liste : null,
                alanlar: pg.Alanlar, alfaYoksay: pg.AlfaYoksay,
                ekle: x =>
                {
                    // If AnahtarBos rejects the saved key, the input keeps the key the mixer
                    // assigns. eslesme records that key, so references to the input still resolve.
                    if (m.AnahtarBos(pg.Anahtar)) x.Anahtar = pg.Anahtar;
                    x.Interlaced = pg.Interlaced;
                    x.Deinterlace = pg.Deinterlace;
                    x.GirisSecenekleri = pg.GirisSecenekleri ?? "";
                    x.EkSesAygiti = pg.EkSesAygiti ?? "";
                    x.SesKanali = pg.SesKanali ?? "";
                    x.SesGecikmeMs = pg.SesGecikmeMs;
                    // eski preset'lerde ses işleme alanı null kalır (varsayılan korunur).
                    if (pg.SesIsleme != null) x.SesIsleme = pg.SesIsleme;
                    x.MikserdeGoster = pg.MikserdeGoster;
                    x.Kategori = pg.Kategori;
                });
            // A null result means no input was created. It gets no eslesme entry, so later
            // references to it become empty or stay unchanged.
            if (g is null) continue;
            // Frame delay is applied only when it is positive and the input supports it.
            if (pg.KareGecikmesi > 0 && MixerMotoru.GecikmeDestekli(g))
                await m.KareGecikmesiAsync(g, pg.KareGecikmesi);
            g.Ses = pg.Ses; g.OtomatikSes = pg.OtomatikSes; g.KazancDb = pg.KazancDb; g.Denge = pg.Denge;
            g.OtomatikOynat = pg.OtomatikOynat; g.OtomatikDuraklat = pg.OtomatikDuraklat;
            g.OtomatikBasaSar = pg.OtomatikBasaSar;
            g.GoEylemi = pg.GoEylemi;
            // A missing view falls back to a default Gorunum. The premultiplied-alpha check runs
            // only after the view is set.
            g.Gorunum = pg.Gorunum ?? new Gorunum();
            g.SesAcik = pg.SesAcik;
            if (g.Gorunum.OnCarpimliAlfa) await m.AlfaYenileAsync(g);
            g.Tetikleyiciler = pg.Tetikleyiciler ?? [];
            // A missing bus list defaults to "M".
            g.Buslar = pg.Buslar ?? "M";
            g.MultiCorder = pg.MultiCorder;
            if (pg.BaslikPresetleri != null) g.BaslikPresetleri = pg.BaslikPresetleri;
            // Only one-character keys are applied. Buses not in the preset keep the input's
            // current values.
            if (pg.BusMikser != null)
                foreach (var (harf, deger) in pg.BusMikser)
                    if (harf.Length == 1) g.BusMikser[harf[0]] = deger;
            if (pg.KanalSes != null)
                foreach (var (anahtar, deger) in pg.KanalSes) g.KanalSes[anahtar] = deger;
            // When the preset was opened over a network path through the remote API, every loaded
            // trigger gets UzaktanYuklendi set.
            if (uzaktanAg)
                foreach (var t in g.Tetikleyiciler) if (t is not null) t.UzaktanYuklendi = true;
            g.PtzAdres = pg.PtzAdres ?? "";
            g.PtzPreset = pg.PtzPreset;
            // These nullable fields are null when a preset lacks them, and the input then keeps
            // its own default.
            g.Daraltik = pg.Daraltik ?? g.Daraltik;
            g.HizCubugu = pg.HizCubugu ?? g.HizCubugu;
            g.OtomatikSonraki = pg.OtomatikSonraki ?? g.OtomatikSonraki;
            g.OtomatikIlk = pg.OtomatikIlk ?? g.OtomatikIlk;
            g.ResimAraligiSn = pg.ResimAraligiSn ?? g.ResimAraligiSn;
            g.ResimEfekt = pg.ResimEfekt ?? g.ResimEfekt;
            g.ResimEfektMs = pg.ResimEfektMs ?? g.ResimEfektMs;
            g.TarayiciFare = pg.TarayiciFare ?? g.TarayiciFare;
            g.TarayiciKlavye = pg.TarayiciKlavye ?? g.TarayiciKlavye;
            g.MixSadeceCikis = pg.MixSadeceCikis ?? g.MixSadeceCikis;
            g.PtzTur = pg.PtzTur ?? g.PtzTur;
            g.PtzTally = pg.PtzTally ?? g.PtzTally;
            g.PtzKucukResim = pg.PtzKucukResim ?? g.PtzKucukResim;
            g.KatmanlariDuzlestir = pg.KatmanlariDuzlestir ?? g.KatmanlariDuzlestir;
            g.TiklamaEylemi = pg.TiklamaEylemi ?? g.TiklamaEylemi;
            g.EnBoy = pg.EnBoy ?? g.EnBoy;
            g.BaslikPresetSirasi = pg.BaslikPresetSirasi ?? g.BaslikPresetSirasi;
            // The duration is applied only when positive, and Kalan is reset only when the counter
            // is not running.
            if (pg.SayacSureSn is { } ss && ss > 0)
            {
                g.Sayac.Sure = TimeSpan.FromSeconds(ss);
                if (!g.Sayac.Calisiyor) g.Sayac.Kalan = g.Sayac.Sure;
            }
            // When a tally port is set, ArduinoTallyAyarla configures it, using number 1 if none
            // is stored. Otherwise only the number is kept.
            if (!string.IsNullOrEmpty(pg.TallyCom))
                m.ArduinoTallyAyarla(g, pg.TallyCom, pg.TallyNo ?? 1);
            else g.TallyNo = pg.TallyNo ?? g.TallyNo;
            // Index 0 is the starting item, so only an index from 1 to Count-1 triggers a jump.
            if (pg.ListeIndex is { } li && li > 0 && li < g.Liste.Count)
                await m.ListeOgesiAsync(g, li);
            // A speed of 1 is left alone: 1.0005 differs by less than 0.001 and is skipped, while
            // 1.5 is applied. Speed is set only for playable video.
            if (pg.Hiz is { } hz && Math.Abs(hz - 1) > 1e-3 && g.OynatilabilirVideo)
                await m.HizAsync(g, hz);
            // -1 is passed for a missing marker.
            await m.IsaretleriKoyAsync(g, pg.IsaretGiris ?? -1, pg.IsaretCikis ?? -1);
            // Effect slots with an empty name are dropped.
            if (pg.EfektYuvalari is not null)
                g.EfektYuvalari = pg.EfektYuvalari.Where(e => e.Ad.Length > 0).ToList();
            // eslesme grows as inputs are added. References pointing to inputs later in the file
            // are therefore resolved only in the passes after this loop.
            if (eskiAnahtar != Guid.Empty) eslesme[eskiAnahtar] = g.Anahtar;
            eklenen.Add((pg, g)); // katman çözümü bütün girdiler eklenince yapılır (ileri-ref)
            // Looping and start position come after all other settings, just before audio.
            if (pg.Dongu) await m.DonguAsync(g, true);
            if (pg.KonumMs > 0) await m.KonumAsync(g, pg.KonumMs);
            await m.SesleriUygulaAsync(g); // sonunda olmalı
        }

        // katman eşleme: önce tüm girdiler eklenir, eşleme sonra tamamlanır.
        // Eşlenemeyen katman boş kalır.
        foreach (var (pg, g) in eklenen.Where(x => x.pg.Katmanlar is { Count: 10 }
                                                    && x.pg.Katmanlar.Any(k => k.Girdi != Guid.Empty)))
        {
            // Only 10-slot layer arrays that have at least one filled slot are remapped. A
            // reference to an input that was not loaded becomes an empty slot.
            g.Katmanlar = [.. pg.Katmanlar.Select(k => new GirdiKatmani
            {
                Girdi = eslesme.TryGetValue(k.Girdi, out var eg) ? eg : Guid.Empty,
                Acik = k.Acik, Gorunum = k.Gorunum
            })];
        }
        // Katmanlar, key kaynağı ve kırpılı/maske efektleri görünüm ve yuvalar yerleşince kurulur.
        foreach (var (_, g) in eklenen) await m.KatmanlariUygulaAsync(g);
        // The source key is the first '|'-separated part of Kaynak, and only that part is
        // remapped, e.g. "old|x" becomes "new|x". Sources with an unparsable or unknown key keep
        // their value and are not rebuilt.
        foreach (var (pg, g) in eklenen) // gecikme / sanal girdilerin kaynak girdisi yeni anahtara eşlenir
        {
            if (g.Tur is not (GirdiTuru.VideoDelay or GirdiTuru.Virtual)) continue;
            // A null source becomes "", so Split yields one empty part that fails to parse, and
            // the entry is skipped.
            string[] parcalar = (pg.Kaynak ?? "").Split('|');
            if (!Guid.TryParse(parcalar[0], out var kaynakAnahtari)
                || !eslesme.TryGetValue(kaynakAnahtari, out var yeni)) continue;
            parcalar[0] = yeni.ToString();
            g.Kaynak = string.Join("|", parcalar);
            await m.SifirlaAsync(g); // girdiyi yeni kaynakla yeniden kur
        }
        // A PTZ parent that was not loaded is cleared to an empty key.
        foreach (var (pg, g) in eklenen.Where(x => x.pg.PtzUst != Guid.Empty))
            g.PtzUst = eslesme.TryGetValue(pg.PtzUst, out var u) ? u : Guid.Empty;
        // For Mix inputs, the preview key is remapped when it is known. The program is set by a 0
        // ms "Cut" to the mapped input, if that input exists in the mixer.
        foreach (var (pg, g) in eklenen.Where(x => x.g.Tur == GirdiTuru.Mix))
        {
            if (eslesme.TryGetValue(pg.MixOnizleme, out var onizlemeAnahtari)) g.MixOnizleme = onizlemeAnahtari;
            if (eslesme.TryGetValue(pg.MixProgram, out var prg)
                && m.Girdiler.FirstOrDefault(x => x.Anahtar == prg) is { } prog)
                await m.MixGecisAsync(g, prog, "Cut", 0);
        }

        // Add mode ends here, leaving transitions, overlays, master audio, project settings,
        // program and preview, the recent list and the signature untouched. Only the settings are
        // stored.
        if (ekle) { m.AyarlariKaydet(); return null; }

        // geçiş ve overlay
        for (int i = 0; i < Math.Min(4, p.Gecisler.Count); i++)
        {
            // At most four transitions are copied; extra ones are ignored, and with fewer, the
            // remaining slots keep their values. m.Gecisler is indexed directly, so it must hold
            // at least as many slots as are copied.
            m.Gecisler[i].Efekt = p.Gecisler[i].Efekt;
            m.Gecisler[i].SureMs = p.Gecisler[i].SureMs;
        }
        foreach (var po in p.Overlayler)
        {
            // Overlays are matched by Numara, and a record with no matching channel is skipped.
            var o = m.Overlayler.FirstOrDefault(x => x.Numara == po.Numara);
            if (o is null) continue;
            OverlayUygula(o, po);
        }
        // Master level and mute are restored only in a full load.
        await m.MasterSesAsync(p.MasterSes);
        await m.MasterAcKapatAsync(p.MasterSesAcik);

        // proje ayarları — girdiler yüklendikten sonra uygulanır
        if (ayarVar)
        {
            // Output and fullscreen sources saved as "Input:<key>" are rewritten to the new keys.
            // A null value falls back to "Output" or "output".
            foreach (var c in m.Ayarlar.CikisAyarlari) c.Kaynak = KaynakEsle(c.Kaynak ?? "Output");
            m.Ayarlar.TamEkranKaynak = KaynakEsle(m.Ayarlar.TamEkranKaynak ?? "output");
            // Passes a new list built from Kopya of each data source.
            m.VeriTanimlariniUygula([.. m.Ayarlar.VeriKaynaklari.Select(v => v.Kopya())]);
            await m.KaliciDurumuUygulaAsync();
            m.ProjeAyarlariUygulandi();
        }

        // Program and preview are restored by their input's position in the file last, once every
        // input and setting is in place; an input that was skipped gives null.
        Girdi? SiradakiGirdi(int no) => no > 0 && no <= p.Girdiler.Count
            ? eklenen.FirstOrDefault(x => ReferenceEquals(x.pg, p.Girdiler[no - 1])).g : null;
        // Program and Onizleme are 1-based positions in p.Girdiler, so Program=3 picks the third
        // entry's input. Nothing happens when that entry was skipped or the number is 0.
        if (SiradakiGirdi(p.Program) is { } gp) await m.DogrudanKesAsync(gp);
        if (SiradakiGirdi(p.Onizleme) is { } go) await m.OnizlemeyeAlAsync(go);
        // The opened path is recorded as a full path, including a file converted by
        // VmixPresetIceAktarici.
        m.Ayarlar.SonPreset = Path.GetFullPath(yol);
        SonaEkle(m, m.Ayarlar.SonPreset);
        m.AyarlariKaydet();
        Kaydedildi(m); // uygulanan hal son kayıt sayılır
        return null;
    }
}
