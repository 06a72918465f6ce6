/*
 * Derives flags from a function's parameter text that tell whether it takes an input, a value or a
 * duration, and what the value means.
 */
namespace CynoBex.Core.Api;

/// <summary>Bir vMix fonksiyonunun kategorisi, adı ve parametre tanımı.</summary>
public sealed record FonksiyonBilgisi(string Kategori, string Ad, string Parametre)
{
    /// <summary>
    /// Matches Input as a whole token between commas or brackets in any case, so "Value[,Input]"
    /// counts.
    /// </summary>
    public bool GirdiAlir =>
        Parametre.Split(',', '[', ']').Any(p => p.Trim().Equals("Input", StringComparison.OrdinalIgnoreCase));

    public bool DegerAlir => Parametre.StartsWith("Value", StringComparison.OrdinalIgnoreCase);

    public string DegerAciklamasi
    {
        get
        {
            if (!DegerAlir)
                return "";
            var esit = Parametre.IndexOf('=');
            if (esit < 0)
                return "";
            var aciklama = Parametre.Substring(esit + 1);
            // Strip order matters: "Value=a,x,Input" loses ",Input" and then ",x", giving "a".
            foreach (var ek in new[] { ",Input", ",x" })
            {
                if (aciklama.EndsWith(ek, StringComparison.OrdinalIgnoreCase))
                    aciklama = aciklama.Substring(0, aciklama.Length - ek.Length);
            }
            return aciklama;
        }
    }

    public bool SureAlir =>
        Kategori == "Transition" || Parametre.Contains("Duration", StringComparison.OrdinalIgnoreCase);
}
