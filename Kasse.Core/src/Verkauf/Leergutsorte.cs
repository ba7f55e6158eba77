using System.Globalization;
using Kasse.Core.Steuer;

namespace Kasse.Core.Verkauf;

/// <summary>
/// Eine einstellbare Leergutsorte der Kasse: ein Behälter &mdash; eine Flasche, ein Kasten &mdash; mit seinem Pfandwert in Cent.
/// </summary>
/// <param name="Steuerkategorie">
/// Allgemein oder ermäßigt. Mit einem angehängten <c>:7</c> bekommt die Zeile den ermäßigten Satz: <c>Milchflasche=15:7</c>.
/// </param>
public sealed record Leergutsorte(string Text, long Cent, Steuerkategorie Steuerkategorie = Steuerkategorie.Allgemein)
{
    /// <summary>Vorgabe mit gängigen Flaschen und Kästen.</summary>
    public const string Vorgabe = "Flasche Mehrweg=8\nFlasche Mehrweg (Bügel)=15\nEinweg Flasche/Dose=25\nKasten leer=150\nKasten 20 × 0,5 l=310\nKasten 24 × 0,33 l=342\nKasten Wasser 12 × 0,7 l=330";

    /// <summary>
    /// Die gespeicherte Liste aus Betriebsdaten lesen: je Zeile <c>Bezeichnung=Cent</c>; Leerzeilen fallen aus,
    /// eine Zeile ohne gültigen Betrag wird abgelehnt.
    /// </summary>
    public static IReadOnlyList<Leergutsorte> Lesen(string? text)
    {
        List<Leergutsorte> sorten = [];
        // A null text gives an empty list. Trim also removes a trailing '\r' from Windows line
        // endings.
        foreach (string zeile in (text ?? "").Split('\n'))
        {
            string kurz = zeile.Trim();
            if (kurz.Length == 0)
            {
                continue;
            }
            // The last '=' splits the line, so the label itself may contain '='. A value of 0 or
            // less means there is no '=' or the label is empty.
            int gleich = kurz.LastIndexOf('=');
            string betrag = gleich <= 0 ? "" : kurz[(gleich + 1)..].Trim();
            Steuerkategorie kategorie = Steuerkategorie.Allgemein;
            // ":7" selects the reduced rate. ":19" is only stripped and the line stays Allgemein.
            // Example: "Milchflasche=15:7" gives 15 cent at Ermaessigt.
            if (betrag.EndsWith(":7", StringComparison.Ordinal))
            {
                kategorie = Steuerkategorie.Ermaessigt;
                betrag = betrag[..^2].Trim();
            }
            else if (betrag.EndsWith(":19", StringComparison.Ordinal))
            {
                // Der Normalsatz ist der Standardfall.
                betrag = betrag[..^3].Trim();
            }
            // NumberStyles.None rejects signs, separators and inner spaces, and zero is rejected
            // too. One bad line fails the whole list.
            if (gleich <= 0 || !long.TryParse(betrag, NumberStyles.None, CultureInfo.InvariantCulture, out long cent) || cent <= 0)
            {
                throw new ArgumentException("Leergutsorte „" + kurz + "“: bitte als Text=Cent angeben, z. B. Kasten leer=150 (mit 7 %: Milchflasche=15:7).");
            }
            sorten.Add(new Leergutsorte(kurz[..gleich].Trim(), cent, kategorie));
        }
        return sorten;
    }
}
