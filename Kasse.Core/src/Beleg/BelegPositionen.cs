using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Beleg;

/// <summary>Beleg-geeignete Position (Felder wie <see cref="Position"/>).</summary>
public sealed record BelegPosition(string ArtikelNr, string Text, decimal Menge, string Einheit,
    long EinzelpreisCent, long BruttoCent, string SteuerKennzeichen, GvTyp GvTyp, string? Zusatztext, bool AusserHaus);

/// <summary>
/// Aufbereitung der Positionen für den steuerlichen Beleg.
/// </summary>
public static class BelegPositionen
{
    /// <summary>GV-Typen, deren gleichartige Zeilen zu einer Beleg-Zeile zusammengefasst werden.</summary>
    private static readonly HashSet<GvTyp> Zusammenfassbar =
        new() { GvTyp.Umsatz, GvTyp.Pfand, GvTyp.PfandRueckzahlung };

    /// <summary>
    /// Fasst Zeilen mit gleichem Artikel, Text, Einzelpreis, Steuerkennzeichen, GV-Typ, Außer-Haus-Kennung,
    /// Einheit und Vorzeichen der Menge zu einer Beleg-Zeile zusammen. Zeilen mit Zusatztext, nicht
    /// ganzzahliger Menge oder solche, auf die sich eine andere sichtbare Zeile bezieht, bleiben einzeln.
    /// </summary>
    public static IReadOnlyList<BelegPosition> Zusammenfassen(IEnumerable<Position> positionen,
            IEnumerable<Position> alleSichtbaren)
    {
        // Positions that a visible discount line with positive quantity refers to by number; these
        // must stay separate lines so the reference remains identifiable.
        var rabattBezuege = alleSichtbaren
            .Where(p => p.GvTyp == GvTyp.Rabatt && p.Menge > 0 && p.BezugPosNr is not null)
            .Select(p => p.BezugPosNr!.Value).ToHashSet();
        var belegt = new List<BelegPosition>();
        // Maps each merge key to the index of its line in the result, so merged lines keep the
        // position of their first occurrence.
        var offen = new Dictionary<(string An, string Text, long Ep, string St, GvTyp Gv, bool AH, string Ei, int Sign), int>();
        foreach (var p in positionen)
        {
            var beleg = new BelegPosition(p.ArtikelNr, p.Text, p.Menge, p.Einheit, p.EinzelpreisCent, p.BruttoCent,
                p.SteuerKennzeichen, p.GvTyp, p.Zusatztext, p.AusserHaus);
            // Lines outside the mergeable types, with extra text, referenced by a discount, or with
            // fractional quantity such as 1.5 are emitted unchanged.
            if (!Zusammenfassbar.Contains(p.GvTyp) || p.Zusatztext != null || rabattBezuege.Contains(p.PosNr)
                || p.Menge != decimal.Truncate(p.Menge))
            {
                belegt.Add(beleg);
                continue;
            }
            // The sign of the quantity is part of the key, so a sale of 2 and a return of -1 of
            // the same item stay two lines instead of netting to 1.
            var key = (p.ArtikelNr, p.Text, p.EinzelpreisCent, p.SteuerKennzeichen, p.GvTyp, p.AusserHaus, p.Einheit, Math.Sign(p.Menge));
            if (offen.TryGetValue(key, out var idx))
            {
                // Quantity and gross amount add up; two lines of 1 × 250 cents become one line of
                // 2 with 500 cents, with the unit price unchanged.
                belegt[idx] = belegt[idx] with { Menge = belegt[idx].Menge + p.Menge, BruttoCent = belegt[idx].BruttoCent + p.BruttoCent };
            }
            else
            {
                offen[key] = belegt.Count;
                belegt.Add(beleg);
            }
        }
        return belegt;
    }
}
