using System.Windows;

namespace CynoBex.Core.Mixer;

/// <summary>
/// Bir katmanın geçiş sırasındaki anlık görsel durumu.
/// Geçişin başındaki ve sonundaki durumlar bununla ifade edilir.
/// </summary>
/// <param name="Dolgu">Katmanın ekrandaki dikdörtgeni, ekran boyutuna oranla.</param>
/// <param name="Kesit">Dolgu üzerindeki gösterilen parça, 0..1 arasında.</param>
/// <param name="Opaklik">0..1 arasında, 1 tam görünür.</param>
/// <param name="Dondurme">Derece cinsinden döndürme.</param>
public readonly record struct KatmanDurumu(Rect Dolgu, Rect Kesit, double Opaklik, double Dondurme);
