/*
 * Builds plain-text reports for a 42-character receipt printer: sales evaluations, inventory count
 * and stock lists, stock valuation, bonus point lists, log entry lists and a reprint title block.
 * Each report method fills a fresh StringBuilder and starts with Kopf. It then writes body rows
 * and totals and returns the text. Rows go through Zeile (left text wrapped, amount right-aligned)
 * or Umbrechen (word wrap with indent). Money is passed as long cents throughout, and the only
 * shared state is the read-only German culture.
 */
using System.Globalization;
using System.Text;
using Kasse.Core.Geld;
using Kasse.Core.Journal;
using Kasse.Core.Stammdaten;

namespace Kasse.Core.Abschluss;

/// <summary>Berichtstexte für den 42-Zeichen-Bondrucker (DEP): Auswertungen, Liste der Barbewegungen.</summary>
public static class Berichtstexte
{
    /// <summary>
    /// Used only for uppercasing titles and for quantities in Menge; numbers formatted inside other
    /// interpolated strings use the current culture.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Zeichenbreite der Datenzeile.</summary>
    public const int Breite = 42;

    private static string Strich => new('-', Breite);
    private static string Doppel => new('=', Breite);

    private static string Euro(long cent) => Betrag.AlsAnzeige(cent) + " €";
    /// <summary>
    /// The format shows up to three decimals with a comma, dropping trailing zeros: 2.500m gives
    /// "2,5", 3m gives "3", 1.23456m gives "1,235".
    /// </summary>
    private static string Menge(decimal m) => m.ToString("0.###", De);

    /// <summary>Zeile linksbündig (umbrochen, wenn zu lang), dann rechtsbündiger Betrag.</summary>
    public static IEnumerable<string> Zeile(string links, string rechts, int einzug = 0)
    {
        // This is the room left of the amount, keeping one space as a gap. For example, "12,50 €"
        // (7 chars) leaves 34 characters for the wrapped left text. The floor of 10 keeps wrapping
        // possible when the right text is very long.
        var rechtsMax = Breite - rechts.Length - 1;
        var teile = Umbrechen(links, Math.Max(10, rechtsMax), einzug).ToList();
        for (var i = 0; i < teile.Count - 1; i++)
            yield return teile[i];
        var letzte = teile.Count > 0 ? teile[^1] : "";
        // The padding fills the last line to the full width, with at least one space. For example,
        // "Summe" (5) and "12,50 €" (7) get 30 spaces, giving 42 characters.
        yield return letzte + new string(' ', Math.Max(1, Breite - letzte.Length - rechts.Length)) + rechts;
    }

    /// <summary>Bricht an Leerzeichen um; die erste Zeile behält die führenden Leerzeichen ihrer Eingabe,
    /// Folgezeilen rücken um <paramref name="einzug"/> ein. Reihenfolge wird nie umgestellt.</summary>
    public static IEnumerable<string> Umbrechen(string text, int breite = Breite, int einzug = 0)
    {
        // Null is treated as empty, which yields a single empty line.
        text ??= "";
        // The leading spaces must be captured before Split, because RemoveEmptyEntries drops them.
        var eigener = new string(' ', text.Length - text.TrimStart(' ').Length);
        var folge = new string(' ', einzug);
        var ausgabe = new List<string>();
        var zeile = "";
        foreach (var wort in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = wort;
            while (rest.Length > 0)
            {
                // The first output line uses the input's own indent, and every later line uses the
                // fixed continuation indent.
                var prefix = ausgabe.Count == 0 ? eigener : folge;
                var kandidat = zeile.Length == 0 ? prefix + rest : zeile + " " + rest;
                if (kandidat.Length <= breite) { zeile = kandidat; break; }
                // The current line is full, so it is flushed and the loop retries the same word on
                // a new line.
                if (zeile.Length > 0)
                {
                    ausgabe.Add(zeile);
                    zeile = "";
                }
                else
                {
                    // Einzelwort länger als die Zeile: hart brechen.
                    var stueck = Math.Max(1, breite - prefix.Length);
                    // Each piece is the width minus the prefix, at least one character. With width
                    // 42 and a 3-space prefix, a 50-character word emits 39 characters, and the
                    // remaining 11 then start the next line.
                    ausgabe.Add(prefix + rest[..Math.Min(stueck, rest.Length)]);
                    rest = rest.Length > stueck ? rest[stueck..] : "";
                }
            }
        }
        // A final partial line is flushed. Empty input still yields one empty line, so callers
        // such as Zeile always get a line to pad.
        if (zeile.Length > 0 || ausgabe.Count == 0) ausgabe.Add(zeile);
        return ausgabe;
    }

    /// <summary>
    /// Writes the header in this order: company (if not blank), uppercased title, optional period
    /// line, creation time, then a dashed rule. Only the company and title are wrapped.
    /// </summary>
    private static void Kopf(StringBuilder sb, string titel, string? zeitraum, DateTime erstellt, string? firma)
    {
        if (!string.IsNullOrWhiteSpace(firma))
            foreach (var z in Umbrechen(firma))
                sb.AppendLine(z);
        foreach (var z in Umbrechen(titel.ToUpper(De)))
            sb.AppendLine(z);
        if (zeitraum is not null) sb.AppendLine(zeitraum);
        sb.AppendLine($"Erstellt {erstellt:dd.MM.yyyy HH:mm}");
        sb.AppendLine(Strich);
    }

    /// <summary>Zeitraumzeile: ein Tag oder Von–Bis.</summary>
    public static string Zeitraum(DateOnly von, DateOnly bis)
        => von == bis ? $"Tag {von:dd.MM.yyyy}" : $"Zeitraum {von:dd.MM.yyyy} – {bis:dd.MM.yyyy}";

    /// <summary>Auswertung nach Artikeln/Gruppen/Kunden/… für den Bondrucker.</summary>
    public static string Auswertung(AuswertungArt art, DateOnly von, DateOnly bis,
        IReadOnlyList<AuswertungsZeile> zeilen, int anzahlBons, DateTime erstellt, string? firma = null)
    {
        var sb = new StringBuilder();
        Kopf(sb, Auswertungen.Name(art), Zeitraum(von, bis), erstellt, firma);
        // The grand total of all row amounts in cents is used for percentages, the Summe line and
        // the per-receipt average.
        var gesamt = zeilen.Sum(z => z.UmsatzCent);
        var mitMenge = art is AuswertungArt.Artikel or AuswertungArt.Warengruppen or AuswertungArt.Gaeste or AuswertungArt.Renner;
        var mitUmsatzanteil = art != AuswertungArt.Barbewegungen && art != AuswertungArt.Gaeste;

        if (zeilen.Count == 0) sb.AppendLine("Im gewählten Zeitraum gibt es keine Umsätze.");
        // Ranks follow the order of the incoming rows; nothing is sorted here.
        var rang = 0;
        foreach (var z in zeilen)
        {
            rang++;
            // Kopfzeile mit Rangnummer (bei Ranglisten) oder der reinen Bezeichnung.
            var kopfZeile = art is AuswertungArt.Artikel or AuswertungArt.Warengruppen or AuswertungArt.Zahlarten or AuswertungArt.Kunden or AuswertungArt.Kellner or AuswertungArt.Renner
                ? $"{rang}. {z.Text}"
                : z.Text;
            foreach (var t in Zeile(kopfZeile, Euro(z.UmsatzCent), einzug: 3))
                sb.AppendLine(t);

            // The extras are collected and joined with " · " into one indented, wrapped detail
            // line under the row.
            var zusatz = new List<string>();
            if (mitMenge && z.Menge != 0m)
                zusatz.Add(art == AuswertungArt.Gaeste ? $"{Menge(z.Menge)} Gäste" : $"Menge {Menge(z.Menge)}");
            if (art != AuswertungArt.Barbewegungen && z.Anzahl > 0)
                zusatz.Add($"{z.Anzahl} Bons");
            // The guard avoids a decimal division by zero. For example, 2500 of 10000 cents gives
            // 25.0 with one decimal, using current-culture separators.
            if (mitUmsatzanteil && gesamt != 0)
                zusatz.Add($"{100m * z.UmsatzCent / gesamt:0.0} %");
            if (z.RohertragCent is { } rr) zusatz.Add($"Rohertr. {Euro(rr)}");
            if (zusatz.Count > 0)
                foreach (var t in Umbrechen("   " + string.Join(" · ", zusatz), einzug: 3))
                    sb.AppendLine(t);
        }

        sb.AppendLine(Doppel);
        foreach (var t in Zeile("Summe", Euro(gesamt)))
            sb.AppendLine(t);
        if (art != AuswertungArt.Barbewegungen)
        {
            // The receipt count comes from the caller, not from the rows.
            foreach (var t in Zeile("Bons im Zeitraum", anzahlBons.ToString()))
                sb.AppendLine(t);
            // Integer division truncates, so 10001 cents over 3 receipts gives 3333 cents. It is
            // skipped for zero receipts.
            if (anzahlBons > 0 && art != AuswertungArt.Zahlarten)
                foreach (var t in Zeile("Durchschnitt je Bon", Euro(gesamt / anzahlBons)))
                    sb.AppendLine(t);
        }
        if (zeilen.Any(z => z.RohertragCent is not null))
        {
            // Rows without a gross profit count as 0 in this total.
            foreach (var t in Zeile("Rohertrag (netto)", Euro(zeilen.Sum(z => z.RohertragCent ?? 0))))
                sb.AppendLine(t);
            sb.AppendLine("Rohertrag = Netto-Umsatz minus Einkaufs-");
            sb.AppendLine("preis. Artikel ohne Einkaufspreis zählen");
            sb.AppendLine("voll.");
        }
        return sb.ToString();
    }

    /// <summary>Zählliste/Bestandsliste für die Inventur am Bondrucker (Leerfeld statt Anzeige-Plus-Minus).</summary>
    public static string Zaehlliste(IReadOnlyList<Lagerwert> werte, Func<int, string> gruppe, bool mitSoll,
        DateTime erstellt, string? firma = null)
    {
        var sb = new StringBuilder();
        // No period line is printed; the title depends on whether target stock is shown.
        Kopf(sb, mitSoll ? "Inventur – Bestandsliste" : "Inventur – Zählliste", null, erstellt, firma);
        sb.AppendLine("Gezählt von: ______________________");
        sb.AppendLine(Strich);
        if (werte.Count == 0) sb.AppendLine("Keine Artikel mit Lagerführung vorhanden.");
        // Groups are ordered by the name that gruppe returns. Group 0 is also sorted by gruppe(0),
        // even though its heading is the fixed text.
        foreach (var g in werte.GroupBy(w => w.WarengruppeNr).OrderBy(g => gruppe(g.Key), StringComparer.CurrentCultureIgnoreCase))
        {
            sb.AppendLine();
            foreach (var t in Umbrechen("[" + (g.Key == 0 ? "ohne Warengruppe" : gruppe(g.Key)) + "]"))
                sb.AppendLine(t);
            foreach (var w in g.OrderBy(w => w.Bezeichnung, StringComparer.CurrentCultureIgnoreCase))
            {
                foreach (var t in Umbrechen(w.ArtikelNr + "  " + w.Bezeichnung, einzug: 3))
                    sb.AppendLine(t);
                // The target quantity is left-aligned in 10 characters, so the Ist blanks line up
                // for quantities up to 10 characters long.
                sb.AppendLine(mitSoll
                    ? $"   Soll {Menge(w.Bestand),-10} Ist ____________"
                    : "   Ist ____________");
            }
        }
        sb.AppendLine(Strich);
        // This counts articles, not groups.
        sb.AppendLine($"{werte.Count} Artikel");
        return sb.ToString();
    }

    /// <summary>Lagerbewertungsliste am Bondrucker: je Artikel Bestand × EK mit Gruppenzwischensumme.</summary>
    public static string Lagerbewertung(IReadOnlyList<Lagerwert> werte, Func<int, string> gruppe, DateTime erstellt, string? firma = null)
    {
        var sb = new StringBuilder();
        // The period line repeats the creation timestamp as the valuation date.
        Kopf(sb, "Lagerbewertung (Einkaufspreis netto)", $"Stand {erstellt:dd.MM.yyyy HH:mm}", erstellt, firma);
        foreach (var g in werte.GroupBy(w => w.WarengruppeNr).OrderBy(g => gruppe(g.Key), StringComparer.CurrentCultureIgnoreCase))
        {
            foreach (var t in Umbrechen("[" + (g.Key == 0 ? "ohne Warengruppe" : gruppe(g.Key)) + "]"))
                sb.AppendLine(t);
            foreach (var w in g.OrderBy(w => w.Bezeichnung, StringComparer.CurrentCultureIgnoreCase))
            {
                foreach (var t in Zeile(w.ArtikelNr + " " + w.Bezeichnung, Euro(w.WertCent), einzug: 3))
                    sb.AppendLine(t);
                // The total on the row above is WertCent as supplied; this line only shows the
                // quantity and purchase price. A zero purchase price is flagged.
                sb.AppendLine("   " + Menge(w.Bestand) + " x " + Euro(w.EkCent) + (w.EkCent == 0 ? "  (kein EK hinterlegt)" : ""));
            }
            // The two leading spaces indent the subtotal, because Umbrechen keeps the leading
            // spaces of the first line.
            foreach (var t in Zeile("  Summe Gruppe", Euro(g.Sum(w => w.WertCent))))
                sb.AppendLine(t);
            sb.AppendLine(Strich);
        }
        foreach (var t in Zeile("LAGERWERT GESAMT", Euro(werte.Sum(w => w.WertCent))))
            sb.AppendLine(t);
        foreach (var t in Zeile("Artikel", werte.Count.ToString()))
            sb.AppendLine(t);
        // Negative stock counts are tallied only to print the warning below.
        var negativ = werte.Count(w => w.Bestand < 0);
        if (negativ > 0)
            foreach (var t in Umbrechen($"Achtung: {negativ} Artikel mit negativem Bestand. Bitte vorher eine Inventur machen."))
                sb.AppendLine(t);
        return sb.ToString();
    }

    /// <summary>Community-Punkte-Liste am Bondrucker: Kunden mit Bonuspunkten, damit vor Ort abgeglichen
    /// werden kann. <paramref name="mindestPunkte"/> blendet Kunden mit weniger Punkten aus.</summary>
    public static string Bonusliste(IReadOnlyList<BonusZeile> zeilen, long mindestPunkte,
        int centJePunkt, DateTime erstellt, string? firma = null)
    {
        var sb = new StringBuilder();
        Kopf(sb, "Bonuspunkte der Kunden", mindestPunkte > 0 ? $"ab {mindestPunkte} Punkten" : null, erstellt, firma);
        // The threshold is raised to at least 1, so customers with zero or negative points are
        // never listed. Sorting is by points descending, then by name.
        var liste = zeilen.Where(z => z.Punkte >= Math.Max(1, mindestPunkte))
            .OrderByDescending(z => z.Punkte).ThenBy(z => z.Name).ToList();
        if (liste.Count == 0) sb.AppendLine("Kein Kunde hat (so viele) Bonuspunkte.");
        foreach (var z in liste)
        {
            foreach (var t in Zeile($"{z.KundeNr} {z.Name}", $"{z.Punkte} P.", einzug: 3))
                sb.AppendLine(t);
            // Worked example: 250 points at 2 cents per point gives 500 cents. The multiplication
            // is done in long.
            sb.AppendLine($"   Wert {Euro(z.Punkte * centJePunkt)}");
        }
        sb.AppendLine(Doppel);
        foreach (var t in Zeile("Kunden", liste.Count.ToString()))
            sb.AppendLine(t);
        // The totals cover only the filtered list, not every input row.
        foreach (var t in Zeile("Punkte gesamt", liste.Sum(z => z.Punkte).ToString()))
            sb.AppendLine(t);
        foreach (var t in Zeile("Wert gesamt", Euro(liste.Sum(z => z.Punkte) * centJePunkt)))
            sb.AppendLine(t);
        return sb.ToString();
    }

    /// <summary>Eine Zeile der Bonusliste: Kunde + Punkte.</summary>
    public sealed record BonusZeile(string KundeNr, string Name, long Punkte);

    /// <summary>Liste der Protokolleinträge am Bondrucker.</summary>
    public static string Protokoll(ProtokollArt art, DateOnly von, DateOnly bis,
        IReadOnlyList<ProtokollZeile> zeilen, TimeZoneInfo zone, DateTime erstellt, string? firma = null)
    {
        var sb = new StringBuilder();
        Kopf(sb, "Protokoll: " + Protokolle.Name(art), Zeitraum(von, bis), erstellt, firma);
        if (zeilen.Count == 0) sb.AppendLine("Keine Einträge im gewählten Zeitraum.");
        foreach (var z in zeilen)
        {
            // The UTC time is shown in the given zone. TrimEnd removes the trailing gap when the
            // operator is empty.
            sb.AppendLine($"{TimeZoneInfo.ConvertTime(z.ZeitUtc, zone):dd.MM.yyyy HH:mm:ss}  {z.Bediener}".TrimEnd());
            // The entry text is indented 3 spaces on the first line and on continuation lines.
            foreach (var t in Umbrechen("   " + z.Text, einzug: 3))
                sb.AppendLine(t);
        }
        sb.AppendLine(Strich);
        sb.AppendLine($"{zeilen.Count} Einträge");
        return sb.ToString();
    }

    /// <summary>Titel-Block für den Z-Nachdruck (DEP): dieselbe Struktur wie der Original-Z (Nr. + Zeitraum
    /// einzeilig, "Nachdruck"-Markierung), damit beim Vergleich klar ist, dass es eine Kopie ist.</summary>
    public static string ZNachdruckTitel(Kassenbericht z, TimeZoneInfo zone, DateTime erstellt)
        => $"Z-ABSCHLUSS Nr. {z.ZNr} – NACHDRUCK\n"
           + (z.VonUtc is { } v ? $"von {TimeZoneInfo.ConvertTime(v, zone):dd.MM.yyyy HH:mm} " : "")
           + $"bis {TimeZoneInfo.ConvertTime(z.BisUtc, zone):dd.MM.yyyy HH:mm}\n"
           + $"Nachdruck vom {erstellt:dd.MM.yyyy HH:mm}";
}
