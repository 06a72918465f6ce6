using System.Windows;
using System.Windows.Controls;
using CynoBex.Core.Mixer;

namespace CynoBex.Views;

public sealed class TetikleyiciYoneticisiWindow : KoyuAracPenceresi
{
    /// <summary>
    /// One row of the trigger list, with the input it belongs to, its number, event, function,
    /// target, value and duration.
    /// </summary>
    private sealed record Satir(Girdi G, int No, string Girdi, string Olay, string Fonksiyon, string Hedef, string Deger, int Sure);
}
