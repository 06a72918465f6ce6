using System.Windows;

namespace CynoBex.Core
{
    /// <summary>Görünen İngilizce metinleri geçerli dilin sözlüğünden çevirir.</summary>
    public static class Ceviri
    {
        /// <summary>Görünen metinden bir kaynak anahtarı türetir.
        /// Örnek: "Ses Mikseri (PipeWire)" → <c>v_ses_mikseri_pipewire</c>.</summary>
        public static string Anahtar(string en)
        {
            // The "v_" prefix is two characters, so Length > 2 means a letter or digit has already
            // been written and no leading '_' is added.
            var sb = new System.Text.StringBuilder("v_");
            bool boslukSon = false;
            foreach (char ch in en.ToLowerInvariant())
                if (ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9')
                {
                    sb.Append(ch);
                    boslukSon = false;
                }
                else if (!boslukSon && sb.Length > 2)
                {
                    sb.Append('_');
                    boslukSon = true;
                }
            // A trailing separator is removed, so "Name:" and "Name" map to the same key.
            return sb.ToString().TrimEnd('_');
        }

        /// <summary>Görünen İngilizce metni güncel dile çevirir; karşılığı yoksa metni olduğu gibi döndürür.</summary>
        public static string Y(string en)
        {
            if (string.IsNullOrEmpty(en)) return en;
            if (Application.Current?.TryFindResource("d_" + Anahtar(en)) is not string s) return en;
            // The source's trailing colon is restored, so labels like "Name:" keep their colon
            // when the translation lacks it.
            return en.EndsWith(':') && !s.EndsWith(':') ? s + ":" : s;
        }
    }
}
