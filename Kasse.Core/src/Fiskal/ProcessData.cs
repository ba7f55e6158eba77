using Kasse.Core.Geld;
using Kasse.Core.Steuer;

namespace Kasse.Core.Fiskal;

/// <summary>Zahlungsart-Position (Cents) für den Kassenbeleg-ProcessData. Währung: null oder EUR
/// wird ohne Währungsangabe ausgegeben.</summary>
public sealed record ProcessDataZahlung(long BetragCent, ProcessDataZahlart Art, string? Waehrung = null);

/// <summary>Codiert die ProcessData-Nutzdaten (Kassenbeleg, Bestellung) an einer zentralen Stelle.</summary>
public static class ProcessDataBuilder
{
    public static string Kassenbeleg(
        string belegtyp,
        IReadOnlyDictionary<Steuerkategorie, long> bruttoJeKategorie,
        IEnumerable<ProcessDataZahlung> zahlungen)
    {
        // bruttoJeKategorie = Umsatz inkl. MwSt je Steuer-Kategorie:
        // Feld 1: Allgemein, Feld 2: Ermäßigt,
        // Feld 3: Durchschnitt A, Feld 4: Durchschnitt B,
        // Feld 5: alle übrigen Kategorien.
        var block1 = new long[5];
        // Several categories can map to the same field and are added up, so all remaining
        // categories sum into field 5. Categories that are absent stay 0 and are still printed.
        foreach (var (k, betrag) in bruttoJeKategorie)
            block1[Feld(k)] += betrag;

        var block1Str = block1.Select(Betrag.AlsDezimalPunkt).ToArray();

        // Payments are summed per type and currency, and groups that net to zero are dropped. For
        // example, 10.00 cash plus a -10.00 cash refund leaves no cash entry at all.
        var block2 = zahlungen
            .GroupBy(z => (z.Art, z.Waehrung))
            .Select(g => new ProcessDataZahlung(g.Sum(z => z.BetragCent), g.Key.Art, g.Key.Waehrung))
            .Where(z => z.BetragCent != 0)
            .OrderBy(z => z.Art)
            .Select(z => z.Waehrung is null or "EUR"
                ? $"{z.BetragCent.AlsDezimalPunkt()}:{z.Art}"
                : $"{z.BetragCent.AlsDezimalPunkt()}:{z.Art}:{z.Waehrung}");
        // Format: "<belegtyp>^<5 Beträge, Punkt-Dezimal, getrennt durch _>^<Betrag:Zahlart[:Währung], getrennt durch _>"
        return $"{belegtyp}^{string.Join('_', block1Str)}^{string.Join('_', block2)}";
    }

    /// <summary>
    /// Every category not listed here falls into the last field, index 4.
    /// </summary>
    private static int Feld(Steuerkategorie k) => k switch
    {
        Steuerkategorie.Allgemein => 0, Steuerkategorie.Ermaessigt => 1,
        Steuerkategorie.DurchschnittssatzA => 2, Steuerkategorie.DurchschnittssatzB => 3,
        _ => 4,
    };

    /// <summary>Bestelldaten-ProcessData: je Zeile „Menge;"Name";Betrag", Zeilen getrennt durch '\r'.</summary>
    public static string Bestellung(IEnumerable<(decimal Menge, string Name, long ZwischensummeCent)> zeilen) =>
        string.Join('\r', zeilen.Select(z =>
            $"{z.Menge.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)};" +
            $"\"{z.Name.Replace("\"", "\"\"")}\";{z.ZwischensummeCent.AlsDezimalPunkt()}"));
}
