using Kasse.Core.Geld;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Bestellannahme;

/// <summary>
/// Rechnet eine von einem <c>Bestellsystem</c> bezahlte Online-Bestellung in Buchungszeilen und
/// Zahlung um.
///
/// Der Auftrag kommt fertig bepreist: die Klasse rechnet nichts neu und legt keinen Bon an, sie
/// wandelt nur. Was nicht stimmig ist, landet als Hinweis im Plan.
/// </summary>
public static class BestellBuchung
{
    public static BuchungsPlan Planen(OnlineBestellung b)
    {
        var hinweise = new List<string>();
        var zeilen = new List<BuchungsZeile>();
        // Items marked as not handed over are neither booked nor counted toward the split of fees
        // and discounts.
        var artikel = b.Positionen.Where(p => !p.NichtUebergeben).ToList();

        if (artikel.Count == 0) hinweise.Add("Die Bestellung enthält keine Artikel.");

        foreach (var p in artikel)
        {
            // Der Steuersatz reicht im Mehrwertsteuersystem aus; der Brutto-Betrag ist fest.
            var kat = Kategorie(p.Steuersatz) ?? Steuerkategorie.Allgemein;
            if (Kategorie(p.Steuersatz) is null)
                hinweise.Add($"Unbekannter Steuersatz {p.Steuersatz} % bei „{p.Text}“.");
            if (p.Menge <= 0) hinweise.Add($"Ungültige Menge bei „{p.Text}“.");
            if (p.GesamtCent < 0 || p.PfandCent < 0) hinweise.Add($"Negativer Betrag bei „{p.Text}“.");

            // The quantity is forced to at least 1 even when it was flagged as invalid; the amount
            // itself stays as delivered.
            zeilen.Add(new BuchungsZeile(Kuerzen(p.Text), Math.Max(1, p.Menge),
                p.GesamtCent, kat, GvTyp.Umsatz));
            // Der Pfand kommt als eigene Zeile auf den Bon.
            if (p.PfandCent > 0)
                zeilen.Add(new BuchungsZeile("Pfand " + Kuerzen(p.Text, 30), Math.Max(1, p.Menge),
                    p.PfandCent, kat, GvTyp.Pfand));
        }

        // Die Zuordnung für die Liefergebühr und den Nachlass: nach dem Warenwert jeder
        // Steuerkategorie. So bleibt die Mehrwertsteuer der einzelnen Artikel richtig.
        var anteile = zeilen.Where(z => z.GvTyp == GvTyp.Umsatz)
            .GroupBy(z => z.Steuer).ToDictionary(g => g.Key, g => g.Sum(z => z.BruttoCent));
        // Without goods, or with a goods total of zero or less, this fallback prevents division by
        // zero in Verteilen and books fees and discounts entirely at the general rate.
        if (anteile.Sum(v => v.Value) <= 0) anteile = new Dictionary<Steuerkategorie, long> { [Steuerkategorie.Allgemein] = 1 };

        if (b.LiefergebuehrCent > 0)
        {
            foreach (var (kat, cent) in Verteilen(b.LiefergebuehrCent, anteile))
                zeilen.Add(new BuchungsZeile("Liefergebühr" + Zusatz(kat, anteile), 1, cent,
                    kat, GvTyp.Umsatz));
        }
        else if (b.LiefergebuehrCent < 0)
        {
            hinweise.Add("Negative Liefergebühr.");
        }

        foreach (var n in b.Nachlaesse.Where(n => n.Cent != 0))
        {
            // A negative discount is skipped, because negating it would add a surcharge line.
            if (n.Cent < 0) { hinweise.Add($"Nachlass „{n.Text}“ ist negativ."); continue; }
            foreach (var (kat, cent) in Verteilen(n.Cent, anteile))
                zeilen.Add(new BuchungsZeile(
                    Kuerzen(string.IsNullOrWhiteSpace(n.Text) ? "Nachlass" : n.Text) + Zusatz(kat, anteile),
                    1, -cent, kat, GvTyp.Rabatt));
        }

        // The sum includes deposit, delivery fee and discount lines, so it can be compared with
        // the ordering service's total.
        var summe = zeilen.Sum(z => z.BruttoCent);
        if (summe != b.GesamtCent)
            hinweise.Add($"Der Betrag passt nicht: Bestellsystem {Betrag.AlsAnzeige(b.GesamtCent)} €, " +
                         $"Summe der Positionen {Betrag.AlsAnzeige(summe)} €.");
        if (summe < 0) hinweise.Add("Der Bon wäre negativ.");

        var zahlung = b.Zahlweise switch
        {
            // Online bezahlt — egal ob Sofort-/EC-, Kredit- oder sonst eine Online-Karte. Was
            // angefallen ist, steht nur in der Anmerkung.
            "ONLINE" => new BuchungsZahlung(Zahlart.ElZahlungsdienstleister,
                string.IsNullOrWhiteSpace(b.ZahlartText) ? "Online bezahlt" : "Online: " + b.ZahlartText),
            // Beim Fahrer bar.
            "BAR" =>
                new BuchungsZahlung(Zahlart.Bar, b.Art == "LIEFERUNG" ? "Bar beim Fahrer" : null),
            // Karte an der Tür: unbar, aber kein EC-Bezahlvorgang.
            "KARTE_VOR_ORT" => new BuchungsZahlung(Zahlart.Unbar, "Karte an der Tür"),
            // Bezahlt wird vor Ort — die Kasse nimmt die Art erst im Lokal auf, sonst weiß sie sie
            // nicht.
            _ => new BuchungsZahlung(null, null),
        };

        if (b.Zahlweise == "ONLINE" && !b.Bezahlt)
            hinweise.Add("Die Online-Zahlung ist laut Bestellsystem nicht bestätigt.");
        // VOR_ORT is a known value, but it falls through to the default case above, so no payment
        // type is fixed.
        if (b.Zahlweise is not ("ONLINE" or "BAR" or "KARTE_VOR_ORT" or "VOR_ORT"))
            hinweise.Add($"Unbekannte Zahlweise „{b.Zahlweise}“.");

        return new BuchungsPlan(zeilen, zahlung, hinweise);
    }

    /// <summary>7 % ermäßigt, 19 % allgemein, 0 % steuerfrei.</summary>
    public static Steuerkategorie? Kategorie(int prozent) => prozent switch
    {
        19 => Steuerkategorie.Allgemein,
        7 => Steuerkategorie.Ermaessigt,
        0 => Steuerkategorie.NullOderNichtSteuerbar,
        _ => null,
    };

    /// <summary>
    /// Verteilt einen Betrag im Verhältnis der Gewichte und rundet so, dass die Einzelbeträge genau
    /// die ganze Summe ergeben. Die nachträglich vergebenen Cents landen bei den größten Resten.
    /// </summary>
    public static IReadOnlyList<(Steuerkategorie Kategorie, long Cent)> Verteilen(
        long betrag, IReadOnlyDictionary<Steuerkategorie, long> gewichte)
    {
        var gesamt = gewichte.Values.Sum();
        // Sorting by key makes the result, including how ties are broken, independent of
        // dictionary order.
        var bruch = gewichte.OrderBy(g => g.Key)
            .Select(g => (g.Key, Wert: (decimal)betrag * g.Value / gesamt)).ToList();
        var ergebnis = bruch.Select(t => (t.Key, Cent: (long)Math.Floor(t.Wert), Bruchteil: t.Wert - Math.Floor(t.Wert))).ToList();
        var rest = betrag - ergebnis.Sum(e => e.Cent);
        // Leftover cents go to the shares with the largest fractional parts. Because this sort is
        // stable, ties go to the earlier tax category. The floors lose less than one cent per
        // share, so the remainder is always smaller than the number of shares. Example: 100 cents
        // over three equal weights gives 33.33 each, which floors to 33 each, and the one
        // remaining cent goes to the first category.
        foreach (var i in Enumerable.Range(0, ergebnis.Count).OrderByDescending(i => ergebnis[i].Bruchteil).Take((int)rest))
            ergebnis[i] = (ergebnis[i].Key, ergebnis[i].Cent + 1, 0m);
        // Zero shares are dropped so no booking line of 0 cents is created.
        return ergebnis.Where(e => e.Cent != 0).Select(e => (e.Key, e.Cent)).ToList();
    }

    /// <summary>
    /// The rate suffix appears only when the amount is split across more than one category.
    /// </summary>
    private static string Zusatz(Steuerkategorie kat, Dictionary<Steuerkategorie, long> anteile)
        => anteile.Count <= 1 ? "" : kat == Steuerkategorie.Allgemein ? " (19 %)"
            : kat == Steuerkategorie.Ermaessigt ? " (7 %)" : "";

    private static string Kuerzen(string? s, int max = 60)
    {
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (s.Length == 0) s = "Artikel";
        // Cutting at max − 1 and adding the ellipsis keeps the text at exactly max characters.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}
