/*
 * Switches the UI language by replacing a single XAML resource dictionary in the application's
 * merged dictionaries and raising Degisti. T looks up keys with a "d_" prefix and falls back to
 * the key itself when no entry is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CynoBex.Core
{
    /// <summary>Arayüz dili: <c>Diller/{kod}.xaml</c> sözlüğünü uygulama kaynaklarına ekler.</summary>
    public static class Dil
    {
        /// <summary>
        /// Only these codes are accepted by Uygula and Varsayilan.
        /// </summary>
        public static readonly (string Kod, string Ad)[] Diller =
        [
            ("tr", "Türkçe"), ("en", "English"), ("de", "Deutsch")
        ];

        /// <summary>Şu an eklenmiş dil sözlüğü.</summary>
        private static ResourceDictionary? _sozluk;

        /// <summary>Seçili dil kodu.</summary>
        public static string Kod { get; private set; } = "tr";

        /// <summary>Sistem dili destekleniyorsa onu, değilse İngilizceyi döndürür.</summary>
        public static string Varsayilan()
        {
            // Only the two-letter part is compared, so a UI culture of de-AT yields "de".
            string s = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Diller.Any(d => d.Kod == s) ? s : "en";
        }

        /// <summary>Dil değiştiğinde tetiklenir.</summary>
        public static event Action? Degisti;

        public static void Uygula(string kod)
        {
            // An unknown code falls back to the system default, and from there to "en".
            kod = Diller.Any(d => d.Kod == kod) ? kod : Varsayilan();
            var s = new System.Windows.ResourceDictionary
                { Source = new Uri($"pack://application:,,,/CynoBex;component/Diller/{kod}.xaml") };
            var md = Application.Current.Resources.MergedDictionaries;
            // Removing the previous dictionary keeps only one language merged, so keys missing
            // from the new language cannot resolve through the old one.
            if (_sozluk is not null) md.Remove(_sozluk);
            md.Add(s);
            _sozluk = s;
            Kod = kod;
            // Raised after Kod is updated, so handlers already see the new code.
            Degisti?.Invoke();
        }

        /// <summary>Anahtarın geçerli dildeki metni; bulunamazsa anahtarın kendisi.</summary>
        public static string T(string anahtar)
            => Application.Current?.TryFindResource("d_" + anahtar) is string s ? s : anahtar;
        /// <summary>
        /// The format string comes from T, so a missing key is formatted as the key text itself.
        /// </summary>
        public static string T(string anahtar, params object[] a)
            => string.Format(T(anahtar), a);
    }
}
