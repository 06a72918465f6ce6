/*
 * Base for observable models. Ata stores a value and raises PropertyChanged, naming the calling
 * property, only when the new value differs. It returns whether anything changed. Bildir raises
 * the event unconditionally, which suits computed properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CynoBex.Core.Mixer;

public abstract class Gozlenebilir : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Ata<T>(ref T alan, T deger, [CallerMemberName] string? ad = null)
    {
        if (EqualityComparer<T>.Default.Equals(alan, deger)) return false;
        alan = deger;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
        return true;
    }

    protected void Bildir([CallerMemberName] string? ad = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
}
