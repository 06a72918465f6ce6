/*
 * Exception carrying a key and its raw arguments beside a message formatted from an English
 * template.
 */
using System;
using System.Globalization;

namespace CynoBex.Core.Mixer;

public sealed class VeriKaynagiHatasi : Exception
{
    public string Anahtar { get; }
    public object[] Degerler { get; }

    /// <summary>
    /// Invariant culture keeps formatted numbers in the message independent of the current locale.
    /// </summary>
    public VeriKaynagiHatasi(string anahtar, string ingilizce, params object[] degerler)
        : base(string.Format(CultureInfo.InvariantCulture, ingilizce, degerler))
    {
        Anahtar = anahtar;
        Degerler = degerler;
    }
}
