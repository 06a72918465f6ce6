/*
 * Holds a named table whose rows map column names to values, collecting column names in first-seen
 * order as rows arrive.
 */
using System.Collections.Generic;

namespace CynoBex.Core.Mixer;

public sealed class VeriTablosu
{
    /// <summary>
    /// A case-insensitive set that blocks duplicate columns, while Sutunlar keeps insertion order.
    /// </summary>
    private readonly HashSet<string> _sutunlar = new(System.StringComparer.OrdinalIgnoreCase);

    public string Ad { get; set; } = "";
    public List<string> Sutunlar { get; } = new();
    // Her satir: sutun adina gore deger. Eksik sutun bos sayilir.
    public List<Dictionary<string, string>> Satirlar { get; } = new();

    public void SutunEkle(string ad)
    {
        if (_sutunlar.Add(ad)) Sutunlar.Add(ad);
    }

    public void SatirEkle(Dictionary<string, string> satir)
    {
        foreach (var k in satir.Keys) SutunEkle(k);
        Satirlar.Add(satir);
    }

    // 0 tabanli satir indeksi; yoksa bos
    public string Deger(int satir, string sutun)
    {
        // An out-of-range index or a missing column both yield an empty string.
        return satir >= 0 && satir < Satirlar.Count
               && Satirlar[satir].TryGetValue(sutun, out var d) ? d : "";
    }
}
