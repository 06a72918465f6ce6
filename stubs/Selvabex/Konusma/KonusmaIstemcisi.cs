// Stand-in for Selvabex.Konusma.KonusmaIstemcisi and KonusmaSatiri (the maker's speech library, not served), written
// from Core/Mixer/Mixer.Medya.cs and MixerMotoru.Mix.cs. The local speech service is spoken to over plain HTTP/JSON on
// 127.0.0.1:<port>: GET /saglik; POST /oturum/ac {oturum, sesPortu, kaynakDil, hedefDiller, yedekDil};
// POST /oturum/kapat {oturum}; GET /oturum/oku?oturum=&son= → {son, satirlar:[{metin, dil, ceviriler}], sessizMs,
// taslak}; POST /seslendir {metin, dil, ses} → {dosya, sure}; POST /isit. A non-2xx answer carries {hata}.
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Selvabex.Arayuz;

namespace Selvabex.Konusma;

/// <summary>Kesinleşmiş bir konuşma satırı: kaynak dildeki metin ve hedef dillere çevirileri.</summary>
public sealed record KonusmaSatiri(string Metin, string Dil, IReadOnlyDictionary<string, string>? Ceviriler)
{
    /// <summary>Satır istenen dilde; yoksa yedek dilde, o da yoksa kaynak dilde.</summary>
    public string Dilde(string dil, string yedekDil) => Ceviri(dil) ?? Ceviri(yedekDil) ?? Metin;

    private string? Ceviri(string d)
        => d == Dil ? Metin : Ceviriler?.TryGetValue(d, out var c) == true && c.Length > 0 ? c : null;
}

/// <summary>Bir okumanın sonucu: bir sonraki okumanın imleci, yeni satırlar, süren sessizlik ve taslak metin.</summary>
public sealed record KonusmaOkumasi(int Son, IReadOnlyList<KonusmaSatiri> Satirlar, long SessizMs, string? Taslak);

public sealed class KonusmaIstemcisi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly int _port;

    public KonusmaIstemcisi(int port)
    {
        _port = port;
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Servis yanıt veriyorsa null, vermiyorsa gösterilecek hata metni.</summary>
    public async Task<string?> CalistirAsync()
        => await SaglikliAsync() ? null : OrtakMetin.T("ks_servis_yok", _port);

    public async Task<bool> SaglikliAsync()
    {
        try
        {
            using var iptal = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var r = await _http.GetAsync("saglik", iptal.Token);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return false; }
    }

    /// <summary>Oturumu açar; servis ses akışını <paramref name="sesPortu"/> üzerinde dinlemeye başlar.</summary>
    public Task OturumAcAsync(string oturum, int sesPortu, string kaynakDil, List<string> hedefDiller, string yedekDil)
        => GonderAsync("oturum/ac", new { oturum, sesPortu, kaynakDil, hedefDiller, yedekDil });

    /// <summary>Oturumu kapatır; servis yoksa hata yalnız günlüğe yazılır (çağıranlar kapatmayı hatasız sayar).</summary>
    public async Task OturumKapatAsync(string oturum)
    {
        try { await GonderAsync("oturum/kapat", new { oturum }); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { CynoBex.Gunluk.Yaz("Konuşma oturumu kapatılamadı: " + ex.Message); }
    }

    /// <summary><paramref name="son"/> imlecinden sonraki kesin satırları okur.</summary>
    public async Task<KonusmaOkumasi> OkuAsync(string oturum, int son, CancellationToken iptal)
    {
        using var r = await _http.GetAsync($"oturum/oku?oturum={Uri.EscapeDataString(oturum)}&son={son}", iptal);
        await Denetle(r);
        return await r.Content.ReadFromJsonAsync<KonusmaOkumasi>(Json, iptal)
               ?? throw new HttpRequestException("empty reply");
    }

    /// <summary>Metni seslendirir; servisin yazdığı ses dosyası ve süresi (s).</summary>
    public async Task<(string dosya, double sure)> SeslendirAsync(string metin, string dil, string ses)
    {
        using var r = await _http.PostAsJsonAsync("seslendir", new { metin, dil, ses }, Json);
        await Denetle(r);
        var y = await r.Content.ReadFromJsonAsync<JsonElement>(Json);
        return (y.GetProperty("dosya").GetString() ?? "", y.GetProperty("sure").GetDouble());
    }

    /// <summary>Seslendirme modelini önceden yükletir; hata yalnız günlüğe yazılır.</summary>
    public async Task IsitAsync()
    {
        try { await GonderAsync("isit", new { }); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { CynoBex.Gunluk.Yaz("Seslendirme ısınamadı: " + ex.Message); }
    }

    private async Task GonderAsync(string yol, object govde)
    {
        using var r = await _http.PostAsJsonAsync(yol, govde, Json);
        await Denetle(r);
    }

    private static async Task Denetle(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode) return;
        string hata = $"HTTP {(int)r.StatusCode}";
        try
        {
            if (JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.TryGetProperty("hata", out var h)) hata = h.ToString();
        }
        catch (JsonException) { }
        throw new HttpRequestException(hata);
    }
}
