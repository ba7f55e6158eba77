using System.Text;
using Kasse.Core.Beleg;
using Kasse.Core.Geld;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Abschluss;

/// <summary>
/// Berichte und Auswertungen als Text. Einstieg: der X-Bericht, die aktuelle Besichtigung. Der
/// Monatsbericht, die Warengruppen- und die Tagesumsatzauswertung bauen darauf auf.
/// </summary>
public static class Berichte
{
    /// <summary>
    /// Width of every Zeile line and of the separator rules; the tax table columns (10+10+10+12)
    /// add up to it as well.
    /// </summary>
    private const int Breite = 42;

    /// <summary>Der Name einer Bewegungsart, so wie sie in Berichten und Auswertungen steht.</summary>
    public static string GvTypText(GvTyp t) => t switch
    {
        GvTyp.Umsatz => "Warenumsatz",
        GvTyp.Pfand => "Pfand",
        GvTyp.PfandRueckzahlung => "Pfandrückgabe",
        GvTyp.MehrzweckgutscheinKauf => "Gutschein verkauft",
        GvTyp.MehrzweckgutscheinEinloesung => "Gutschein eingelöst",
        GvTyp.EinzweckgutscheinKauf => "Warengutschein verkauft",
        GvTyp.EinzweckgutscheinEinloesung => "Warengutschein eingelöst",
        GvTyp.Forderungsentstehung => "auf Rechnung",
        GvTyp.Forderungsaufloesung => "Rechnung bezahlt",
        GvTyp.Anzahlungseinstellung => "Anzahlung erhalten",
        GvTyp.Anzahlungsaufloesung => "Anzahlung verrechnet",
        GvTyp.Privateinlage => "Privateinlage",
        GvTyp.Privatentnahme => "Privatentnahme",
        GvTyp.Geldtransit => "Geldtransit (Bank/Wechselgeld)",
        GvTyp.DifferenzSollIst => "Kassendifferenz",
        GvTyp.TrinkgeldAG => "Trinkgeld (Betrieb)",
        GvTyp.TrinkgeldAN => "Trinkgeld (Personal)",
        GvTyp.Auszahlung => "Auszahlung",
        GvTyp.Einzahlung => "Einzahlung",
        GvTyp.Rabatt => "Rabatt",
        GvTyp.Aufschlag => "Aufschlag",
        GvTyp.Lohnzahlung => "Lohnzahlung",
        GvTyp.ZuschussEcht => "Zuschuss (echt)",
        GvTyp.ZuschussUnecht => "Zuschuss (unecht)",
        GvTyp.Anfangsbestand => "Anfangsbestand",
        _ => t.ToString()
    };

    private static string Zeile(string links, string rechts)
    {
        // The gap pushes the value to end at column 42: "Belege" (6) and "17" (2) get 34 spaces.
        // If both texts together reach the width, one space still separates them and the line runs
        // past 42 rather than being cut.
        var luecke = Math.Max(1, Breite - links.Length - rechts.Length);
        return links + new string(' ', luecke) + rechts;
    }

    /// <summary>
    /// Adds the euro sign after the amount that Betrag.AlsAnzeige formats from cents.
    /// </summary>
    private static string Euro(long cent) => Betrag.AlsAnzeige(cent) + " €";

    /// <summary>Ein Block im Format des Kassenberichts.</summary>
    public static string Text(Kassenbericht x, string titel)
    {
        var trenn = new string('-', Breite);
        var b = new StringBuilder();
        b.AppendLine(titel);
        b.AppendLine($"Kasse {x.KasseSeriennummer}");
        b.AppendLine($"Bon-Nummern {x.ErsteBonNr} bis {x.LetzteBonNr}");
        b.AppendLine(trenn);
        b.AppendLine(Zeile("Belege", x.AnzahlBelege.ToString()));
        b.AppendLine(Zeile("Abgebrochene Bons", x.AnzahlAbbrueche.ToString()));
        b.AppendLine(Zeile("Sofortstornos", x.AnzahlSofortstornos.ToString()));
        b.AppendLine(trenn);
        b.AppendLine("UMSATZ (brutto)");
        b.AppendLine(Zeile("Warenumsatz", Euro(x.UmsatzBruttoCent)));
        // Warenumsatz was already printed from UmsatzBruttoCent, so Umsatz is skipped here. Zero
        // amounts are dropped, and sorting by enum value fixes the order no matter how the
        // dictionary enumerates.
        foreach (var g in x.JeGvTyp.Where(g => g.Key != GvTyp.Umsatz && g.Value != 0).OrderBy(g => g.Key))
            b.AppendLine(Zeile(GvTypText(g.Key), Euro(g.Value)));
        if (x.JeSteuersatz.Count > 0)
        {
            b.AppendLine(trenn);
            b.AppendLine("STEUER (Waren und Pfand je Steuersatz)");
            b.AppendLine($"{"Satz",-10}{"Netto",10}{"Steuer",10}{"Brutto",12}");
            foreach (var s in x.JeSteuersatz)
                b.AppendLine($"{($"{s.Kennzeichen} {s.SatzBasispunkte / 100m:0.##} %"),-10}" +
                             $"{Betrag.AlsAnzeige(s.NettoCent),10}{Betrag.AlsAnzeige(s.SteuerCent),10}" +
                             $"{Betrag.AlsAnzeige(s.BruttoCent),12}");
            // A sum row is only added when there are at least two rates, since with one rate it
            // would repeat that row.
            if (x.JeSteuersatz.Count > 1)
                b.AppendLine($"{"Summe",-10}" +
                             $"{Betrag.AlsAnzeige(x.JeSteuersatz.Sum(s => s.NettoCent)),10}" +
                             $"{Betrag.AlsAnzeige(x.JeSteuersatz.Sum(s => s.SteuerCent)),10}" +
                             $"{Betrag.AlsAnzeige(x.JeSteuersatz.Sum(s => s.BruttoCent)),12}");
        }
        b.AppendLine(trenn);
        b.AppendLine("ZAHLARTEN");
        foreach (var z in x.JeZahlart)
            b.AppendLine(Zeile(Belegdruck.ZahlartText(z.Key), Euro(z.Value)));
        b.AppendLine(new string('=', Breite));
        b.AppendLine(Zeile("Bargeld in der Kasse (Soll)", Euro(x.BarSollCent)));
        if (x.AnzahlTseAusfallBelege > 0)
            b.AppendLine(Zeile("Belege mit TSE-Ausfall", x.AnzahlTseAusfallBelege.ToString()));
        if (x.OffeneVorgaenge > 0)
            b.AppendLine($"Offene Tische/Bons (kommen in den nächsten Abschluss): {x.OffeneVorgaenge}");
        // The journal line appears only when a number is set; the hash is cut to at most its first
        // 16 characters, and a null hash leaves the value empty.
        if (x.JournalNr is { } nr)
            b.AppendLine($"Journal-Stand: Nr. {nr}, Prüfwert " +
                         $"{x.JournalHash?[..Math.Min(16, x.JournalHash.Length)]}");
        return b.ToString();
    }

    /// <summary>Der Monats-/Zeitraumbericht: der X-Bericht des Zeitraums plus die Auswertungen.</summary>
    public static string Monatsbericht(Kassenbericht x, IReadOnlyList<AuswertungsZeile> warengruppen,
        IReadOnlyList<AuswertungsZeile> tage, string titel)
    {
        var trenn = new string('-', Breite);
        // The period report begins with the complete Text output, so its header, counts and tax
        // table come first.
        var b = new StringBuilder(Text(x, titel));
        if (warengruppen.Count > 0)
        {
            b.AppendLine(trenn);
            b.AppendLine("WARENGRUPPEN (brutto)");
            // Largest turnover comes first; names are cut to 28 characters so label and amount
            // normally fit within the width.
            foreach (var g in warengruppen.OrderByDescending(g => g.UmsatzCent))
                b.AppendLine(Zeile(Kurz(g.Text, 28), Euro(g.UmsatzCent)));
        }
        if (tage.Count > 0)
        {
            b.AppendLine(trenn);
            b.AppendLine("UMSATZ JE TAG (brutto)");
            // Days are printed in the order the caller passes them, without sorting here.
            foreach (var t in tage)
                b.AppendLine(Zeile($"{t.Text}  ({t.Anzahl} Bons)", Euro(t.UmsatzCent)));
        }
        return b.ToString();
    }

    /// <summary>
    /// Cuts hard at max characters without adding an ellipsis; shorter strings come back unchanged.
    /// </summary>
    private static string Kurz(string s, int max) => s.Length > max ? s[..max] : s;
}
