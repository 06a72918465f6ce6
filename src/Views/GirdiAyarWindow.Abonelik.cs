/*
 * Builds window event handlers: one detaches a collection-change subscription, and the other
 * records the clicked category and highlights its button.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : Window
{

    EventHandler AbonelikBirak(NotifyCollectionChangedEventHandler silindi) =>
        (_, _) => _m.Girdiler.CollectionChanged -= silindi;

    RoutedEventHandler KategoriTiklandi(Button b, int k) => (_, _) =>
    {
        _g.Kategori = k;
        // The clicked button gets a border of 2 and every other button gets 0, so only the current
        // choice is highlighted.
        foreach (Button f in KategoriRenkleri.Children)
            f.BorderThickness = new Thickness(ReferenceEquals(f, b) ? 2 : 0);
    };
}
