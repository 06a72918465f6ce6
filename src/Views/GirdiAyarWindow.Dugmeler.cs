/*
 * Event handlers and shared constants for the input settings window. Clicking Copy, Safe Area or
 * Scope builds a context menu on the spot, so each opening reflects the current list of inputs or
 * the preview panel's current state. The preview menus and the zoom slider do nothing while
 * _onizleme is null, and the loop toggle is ignored while _yukleniyor is set. Closing the window
 * saves the name box, and the window closes itself once its input leaves _m.Girdiler.
 */
using CynoBex.Core;
using CynoBex.Core.Mixer;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CynoBex.Views;

public partial class GirdiAyarWindow : System.Windows.Window
{
    /// <summary>
    /// Ten fixed RGB colours, ordered and indexed by position.
    /// </summary>
    private static readonly System.Windows.Media.Color[] KatmanRenkleri =
    {
        System.Windows.Media.Color.FromRgb(16, 32, 240), System.Windows.Media.Color.FromRgb(240, 16, 16),
        System.Windows.Media.Color.FromRgb(16, 160, 48), System.Windows.Media.Color.FromRgb(240, 144, 16),
        System.Windows.Media.Color.FromRgb(144, 32, 192), System.Windows.Media.Color.FromRgb(16, 160, 192),
        System.Windows.Media.Color.FromRgb(192, 192, 16), System.Windows.Media.Color.FromRgb(128, 128, 128),
        System.Windows.Media.Color.FromRgb(192, 80, 144), System.Windows.Media.Color.FromRgb(80, 144, 80),
    };

    private static readonly System.Windows.Media.SolidColorBrush Koyu =
        new(System.Windows.Media.Color.FromRgb(27, 30, 33));
    private static readonly System.Windows.Media.SolidColorBrush KoyuListeZemini =
        new(System.Windows.Media.Color.FromRgb(11, 14, 16));

    /// <summary>
    /// ToString returns Ad, so a list or tab control showing a Sekme displays whatever Dil.T
    /// returns for DilAnahtari rather than the record's default text.
    /// </summary>
    private sealed record Sekme(string DilAnahtari, string? Faz)
    {
        public string Ad => Dil.T(DilAnahtari);
        public override string ToString() => Ad;
    }

    /// <summary>
    /// Eleven entries, all with a null Faz.
    /// </summary>
    private static readonly Sekme[] Tum =
    {
        new("ga_general", null), new("ga_colouradjust", null), new("ga_colourkey", null),
        new("ga_colourcorrection", null), new("ga_effects", null), new("ga_position", null),
        new("ga_layers", null), new("ga_triggers", null), new("ga_tally", null),
        new("ga_ptz", null), new("ga_advanced", null),
    };

    /// <summary>
    /// Read once when the type initialises and true only when the variable is exactly "1"; "true"
    /// or "01" leave it false.
    /// </summary>
    private static readonly bool GaOlc = System.Environment.GetEnvironmentVariable("SELVABEX_GA_OLC") == "1";

    /// <summary>
    /// Lists every other input as a copy source, so the window's own input is never offered as a
    /// source.
    /// </summary>
    private void Kopyala_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        List<Girdi> aday = _m.Girdiler.Where(x => x != _g).ToList();
        // With no other inputs, no menu opens at all, rather than an empty one.
        if (aday.Count == 0)
        {
            return;
        }
        System.Windows.Controls.ContextMenu menu = new() { PlacementTarget = BtnKopyala,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        // A foreach loop variable is fresh on each pass, so each item's handler copies from its
        // own input and not from the last one in the list.
        foreach (Girdi kaynak in aday)
        {
            System.Windows.Controls.MenuItem oge = new() { Header = $"{kaynak.Numara}  {kaynak.Baslik}" };
            oge.Click += async (_, _) =>
            {
                // The copy is awaited first so that the colour and position fields refill with the
                // copied values rather than the old ones.
                await _m.AyarKopyalaAsync(_g, kaynak);
                RenkDoldur();
                KonumDoldur();
            };
            menu.Items.Add(oge);
        }
        menu.IsOpen = true;
    }

    private void SesAyarlari_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TekPencere.Goster("ses:" + _g.Anahtar, () =>
            new SesAyarWindow(_m, _g) { Owner = this });
    }

    private async void SanalGirdi_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await _m.SanalGirdiAsync(_g);
    }

    private void GuvenliAlan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_onizleme == null)
        {
            return;
        }
        System.Windows.Controls.ContextMenu menu = new()
        {
            PlacementTarget = BtnGuvenli, Placement = System.Windows.Controls.Primitives.PlacementMode.Left,
        };
        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = Y("Safe Area"), IsEnabled = false });
        menu.Items.Add(new System.Windows.Controls.Separator());
        // The check mark goes on the entry equal to the panel's current value. Because the menu is
        // rebuilt on every click, it stays in sync after a change.
        foreach (string alan in GirdiOnizlemePaneli.GuvenliAlanlar)
        {
            System.Windows.Controls.MenuItem oge = new() { Header = Y(alan), IsCheckable = true,
                IsChecked = _onizleme.GuvenliAlan == alan };
            System.Windows.Automation.AutomationProperties.SetAutomationId(oge, "guvenli-" + alan);
            oge.Click += (_, _) => _onizleme.GuvenliAlan = alan;
            menu.Items.Add(oge);
        }
        menu.IsOpen = true;
    }

    private void Kapsam_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_onizleme == null)
        {
            return;
        }
        System.Windows.Controls.ContextMenu menu = new()
        {
            PlacementTarget = BtnKapsam, Placement = System.Windows.Controls.Primitives.PlacementMode.Left,
        };
        // A disabled first item with a separator serves as the menu's title.
        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = Y("Waveform Monitor"), IsEnabled = false });
        menu.Items.Add(new System.Windows.Controls.Separator());
        foreach (string kapsam in GirdiOnizlemePaneli.Kapsamlar)
        {
            System.Windows.Controls.MenuItem oge = new() { Header = Y(kapsam), IsCheckable = true,
                IsChecked = _onizleme.Kapsam == kapsam };
            System.Windows.Automation.AutomationProperties.SetAutomationId(oge, "kapsam-" + kapsam);
            oge.Click += (_, _) => _onizleme.Kapsam = kapsam;
            menu.Items.Add(oge);
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        System.Windows.Controls.MenuItem vektorZum = new()
        {
            Header = Y("Vectorscope 2X Zoom"), IsCheckable = true, IsChecked = _onizleme.VektorYakin,
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(vektorZum, "kapsam-zoom");
        // Toggles by negating the panel's value rather than reading the item's IsChecked, so the
        // panel's own state decides the result.
        vektorZum.Click += (_, _) => _onizleme.VektorYakin = !_onizleme.VektorYakin;
        menu.Items.Add(vektorZum);
        menu.IsOpen = true;
    }

    private void OnizlemeZum_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider changes that arrive before the preview panel exists are dropped, not stored.
        if (_onizleme != null)
        {
            _onizleme.Yakinlik = e.NewValue;
        }
    }

    private async void Dongu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // While _yukleniyor is set, a change to the check box does not reach DonguAsync.
        if (_yukleniyor)
        {
            return;
        }
        // An indeterminate (null) check box is sent as false.
        await _m.DonguAsync(_g, Dongu.IsChecked ?? false);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // The name is saved before the base close logic runs, so any edit in the box is kept
        // however the window is closed.
        _m.GirdiAdiDegistir(_g, Ad.Text);
        base.OnClosed(e);
    }

    /// <summary>
    /// Returns the new item so the caller can still change it, for example its enabled state, after
    /// it has been added to menu.
    /// </summary>
    private static System.Windows.Controls.MenuItem MenuOgesiEkle(string t, string id,
        System.Func<System.Threading.Tasks.Task> f, System.Windows.Controls.ItemsControl menu)
    {
        System.Windows.Controls.MenuItem oge = new() { Header = t };
        System.Windows.Automation.AutomationProperties.SetAutomationId(oge, id);
        // The task is awaited inside an async void handler, so an exception from f surfaces on the
        // dispatcher and not to the caller.
        oge.Click += async (_, _) => await f();
        menu.Items.Add(oge);
        return oge;
    }

    private void Girdiler_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Girdi listeden çıkarıldıysa pencere kapanır; BeginInvoke, koleksiyon değişirken kapatmayı erteler
        if (!_m.Girdiler.Contains(_g))
        {
            Dispatcher.BeginInvoke(Close);
        }
    }

    /// <summary>
    /// A positional record, so two rows are equal only when all eight values match, including the
    /// Kaynak reference.
    /// </summary>
    private sealed record TetikSatiri(string Trigger, string Function, string Input, int Duration, int Delay,
        string Value, int Mix, CynoBex.Core.Mixer.Tetikleyici Kaynak);
}
