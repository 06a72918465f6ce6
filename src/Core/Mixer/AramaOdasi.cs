using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CynoBex.Core.Mixer;

/// <summary>Bir konuk arama odası — en fazla dört tane, varsayılan süre 24 saat. Konuk ve stüdyo
/// gizlileri şifreli saklanır.</summary>
public sealed class AramaOdasi
{
    /// <summary>Odanın yuvası (1‥4).</summary>
    public int Yuva { get; set; }
    public string Oda { get; set; } = "";
    public string KonukSifreli { get; set; } = "";
    public string StudyoSifreli { get; set; } = "";
    public int SureSaat { get; set; } = 24;
    public DateTime Bitis { get; set; }
    [JsonIgnore] public bool Acik => Bitis > DateTime.UtcNow;
}

/// <summary>Konuk arama odalarının sunucuda açılıp kapatılması.</summary>
public sealed class AramaOdalari
{
    public const int EnCok = 4;
    /// <summary>1 sa · 2 sa · 5 sa · 12 sa · 24 sa · 48 sa · 72 sa · 7 gün.</summary>
    public static readonly int[] Sureler = [1, 2, 5, 12, 24, 48, 72, 168];
    private readonly Ayarlar _a;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    public static string Sunucu => "https://selvabex.example/call/";

    public AramaOdalari(Ayarlar a) => _a = a;

    /// <summary>Bir tarayıcı girdisinin kaynağındaki arama odası adı; yoksa null.</summary>
    public static string? OdaAdi(Girdi g)
    {
        if (g.Tur != GirdiTuru.Browser) return null;
        // The room name must be 6‥40 letters, digits, '_' or '-'. Any other source gives null.
        var m = System.Text.RegularExpressions.Regex.Match(g.Kaynak ?? "", @"/arama\?oda=([A-Za-z0-9_-]{6,40})");
        return m.Success ? m.Groups[1].Value : null;
    }

    public AramaOdasi? Bul(string oda)
    {
        lock (_a.AramaOdalari) return _a.AramaOdalari.FirstOrDefault(x => x.Oda == oda && x.Acik);
    }

    /// <summary>Açık bir odanın herkese açık konuk bağlantısı.</summary>
    public string? Link(string oda)
    {
        var x = Bul(oda);
        // The guest secret comes after '#', in the fragment, which browsers do not send to the
        // server.
        return x == null ? null : $"{Sunucu}?d={Dil.Kod}#{x.Oda}.{Ayarlar.GizliCoz(x.KonukSifreli)}";
    }

    /// <summary>Açık bir odanın stüdyo gizlisi.</summary>
    public string? StudyoGizli(string oda)
    {
        var x = Bul(oda);
        return x == null ? null : Ayarlar.GizliCoz(x.StudyoSifreli);
    }

    private static async Task<(HttpStatusCode code, JsonNode? json)> GonderAsync(object govde)
    {
        using var r = await Http.PostAsJsonAsync(Sunucu + "api.php", govde);
        JsonNode? j = null; try { j = JsonNode.Parse(await r.Content.ReadAsStringAsync()); } catch { }
        return (r.StatusCode, j);
    }

    /// <summary>Sunucuda bir konuk odası açar. <paramref name="eskiOda"/> verilirse yeni oda onun yuvasına
    /// konur; boş yuva yoksa ve <paramref name="kullanilan"/> verildiyse bu listede olmayan bir odanın yuvası
    /// alınır. Başarıda oda, aksi hâlde kullanıcıya gösterilecek hata döner.</summary>
    public async Task<(AramaOdasi? oda, string? hata)> AcAsync(int saat, string? eskiOda = null,
        IEnumerable<string>? kullanilan = null)
    {
        await _kilit.WaitAsync();
        try
        {
            var anahtar = await Lisans.YetkiBelirteciAsync();
            if (anahtar == null) return (null, Dil.T("call_yetki_yok"));
            int yuva;
            lock (_a.AramaOdalari)
            {
                // Expired rooms are pruned, except the one being replaced, so that it keeps its
                // slot.
                _a.AramaOdalari.RemoveAll(x => !x.Acik && x.Oda != eskiOda);
                yuva = _a.AramaOdalari.FirstOrDefault(x => x.Oda == eskiOda)?.Yuva
                       ?? Enumerable.Range(1, EnCok).FirstOrDefault(n => _a.AramaOdalari.All(x => x.Yuva != n));
            }
            // When every slot is full, a room the caller does not list as in use gives up its
            // slot. A room still listed as open there is overwritten.
            if (yuva == 0 && kullanilan != null)
                lock (_a.AramaOdalari)
                    yuva = _a.AramaOdalari.FirstOrDefault(x => !kullanilan.Contains(x.Oda))?.Yuva ?? 0;
            if (yuva == 0) return (null, Dil.T("call_cok_oda", EnCok));
            var (code, j) = await GonderAsync(new
            {
                eylem = "oda-ac", anahtar, makine = Lisans.MakineKimligi, yuva, saat
            });
            // Failure is a non-200 status or a missing "oda" field. The server's "hata" code, or
            // the status number, picks the message shown.
            if (code != HttpStatusCode.OK || j?["oda"] == null)
            {
                var hata = j?["hata"]?.ToString() ?? $"{(int)code}";
                Gunluk.Yaz("Konuk odası açılamadı: " + hata);
                var ileti = hata switch
                {
                    "lisans" or "deneme-bitti" => Dil.T("call_yetki_yok"),
                    "konuk-siniri" => Dil.T("call_cok_oda", EnCok),
                    _ => Dil.T("call_hata", hata),
                };
                return (null, ileti);
            }
            var oda = new AramaOdasi
            {
                Oda = j["oda"]!.ToString(),
                KonukSifreli = Ayarlar.GizliSifrele(j["konuk"]!.ToString()),
                StudyoSifreli = Ayarlar.GizliSifrele(j["studyo"]!.ToString()),
                Yuva = yuva, SureSaat = saat,
                Bitis = DateTimeOffset.FromUnixTimeSeconds((long)j["bitis"]!).UtcDateTime,
            };
            lock (_a.AramaOdalari)
            {
                // Only one room per slot is kept. The replaced room is dropped without being
                // queued for closing.
                _a.AramaOdalari.RemoveAll(x => x.Yuva == yuva);    // aynı yuvadaki eski oda çıkar
                _a.AramaOdalari.Add(oda);
            }
            _a.Kaydet();
            return (oda, null);
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("Konuk odası: " + ex.Message);
            return (null, Dil.T("call_sunucu_yok"));
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Bir konuk odasını kapatır: listeden çıkarır, kapatılacaklar kuyruğuna ekler ve kuyruğu
    /// sunucuya gönderir.</summary>
    public async Task OldurAsync(string oda)
    {
        lock (_a.AramaOdalari)
        {
            var kayit = _a.AramaOdalari.FirstOrDefault(x => x.Oda == oda);
            if (kayit == null) return;   // zaten yok
            _a.AramaOdalari.Remove(kayit);
            // The room moves to the close queue before any server call, so a failed request is
            // retried by a later KuyrukAsync.
            _a.KapanacakOdalar.Add(kayit);
        }
        _a.Kaydet();
        Gunluk.Yaz("Konuk linki öldürüldü: " + oda);
        await KuyrukAsync();
    }

    /// <summary>Kapatılacak odaları sunucuda kapatır. Süresi dolmuş odalar sunucuya sorulmadan kuyruktan
    /// çıkar; bir hata olursa kalanlar kuyrukta kalır ve sonra yeniden denenir.</summary>
    public async Task KuyrukAsync()
    {
        AramaOdasi[] oncekiler;
        lock (_a.AramaOdalari) oncekiler = _a.KapanacakOdalar.ToArray();
        foreach (var x in oncekiler)
        {
            try
            {
                // Expired rooms leave the queue without a request. 410 Gone also counts as closed.
                var tamam = !x.Acik;
                if (!tamam)
                {
                    var (kod, _) = await GonderAsync(new { eylem = "oda-kapat", oda = x.Oda,
                        studyo = Ayarlar.GizliCoz(x.StudyoSifreli) });
                    tamam = kod is HttpStatusCode.OK or HttpStatusCode.Gone;
                }
                if (tamam)
                {
                    lock (_a.AramaOdalari) _a.KapanacakOdalar.Remove(x);
                    _a.Kaydet();
                }
            }
            catch
            {
                // On the first exception, such as a timeout or no network, the loop stops and the
                // remaining rooms stay queued.
                break;
            }
        }
    }
}
