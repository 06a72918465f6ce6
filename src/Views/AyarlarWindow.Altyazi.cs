/*
 * Builds the one-line list text for a data mapping and pairs read and write accessors that move
 * subtitle, dubbing and speech-port values between the settings controls and A, rounding numeric
 * control values to integers on write.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selvabex;
using Selvabex.Konusma;
using CynoBex.Core;
using Microsoft.Win32;
using CynoBex.Core.Api;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public partial class AyarlarWindow : Window
{
    /// Veri eşlemesinin listede görünen tek satırlık özeti.
    internal static string EslemeMetni(VeriEsleme e)
    {
        var tablo = e.Tablo.Length > 0 ? "   [" + e.Tablo + "]" : "";
        // Satir is stored zero-based and shown one-based, so Satir 0 displays as row 1; a negative
        // value leaves the part out.
        var satir = e.Satir >= 0 ? "   " + Dil.T("vk_satir_no", new object[] { e.Satir + 1 }) : "";
        var bicim = e.Bicim.Length > 0 ? "   \"" + e.Bicim + "\"" : "";
        // Gorsel is a nullable bool, and null adds no type label.
        var tur = e.Gorsel switch
        {
            true => "   " + Dil.T("vk_gorsel"),
            false => "   " + Dil.T("vk_metin"),
            null => ""
        };
        // Each optional part carries its own three-space prefix, so absent parts leave no gaps.
        return $"{e.Sutun}  →  {e.Girdi} · {e.Alan}" + tablo + satir + bicim + tur;
    }

    bool AltyaziGosterOku() => A.AltyaziGoster;
    void AltyaziGosterYaz(bool v) => A.AltyaziGoster = v;

    string AltyaziDiliOku() => A.AltyaziDili;
    void AltyaziDiliYaz(string v) => A.AltyaziDili = v;

    double AltyaziBoyutOku() => A.AltyaziBoyut;
    /// <summary>
    /// Math.Round rounds halves to even, so 12.5 stores 12 and 13.5 stores 14.
    /// </summary>
    void AltyaziBoyutYaz(double v) => A.AltyaziBoyut = (int)Math.Round(v);

    double AltyaziAltYuzdeOku() => A.AltyaziAltYuzde;
    void AltyaziAltYuzdeYaz(double v) => A.AltyaziAltYuzde = (int)Math.Round(v);

    bool DublajOku() => A.Dublaj;
    void DublajYaz(bool v) => A.Dublaj = v;

    string DublajDiliOku() => A.DublajDili;
    void DublajDiliYaz(string v) => A.DublajDili = v;

    string DublajSesiOku() => A.DublajSesi;
    void DublajSesiYaz(string v) => A.DublajSesi = v;

    double DublajKismaDbOku() => A.DublajKismaDb;
    void DublajKismaDbYaz(double v) => A.DublajKismaDb = (int)Math.Round(v);

    double KonusmaSesPortuOku() => A.KonusmaSesPortu;
    void KonusmaSesPortuYaz(double v) => A.KonusmaSesPortu = (int)Math.Round(v);

    /// Ayarlar penceresinin bir sekmesi; başlığı dil anahtarından okunur.
    private sealed record Sekme(string Anahtar, string DilAnahtari, string? Faz = null)
    {
        public string Ad => Dil.T(DilAnahtari);

        /// <summary>
        /// Returning Ad lets a list without an item template show the localized title.
        /// </summary>
        public override string ToString() => Ad;
    }
}
