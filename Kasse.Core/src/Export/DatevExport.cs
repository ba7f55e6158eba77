/*
 * Turns each Z-report into double-entry postings and writes them as a DATEV "Buchungsstapel" EXTF
 * text. Buchungen walks the reports in the given order and takes each report's booking date from
 * its end time in the given zone. It emits one posting per nonzero amount and swaps debit and
 * credit when the amount is negative. Csv then writes a header line, a column line and one row per
 * posting from that list, and needs at least one entry.
 */
using System.Globalization;
using System.Text;
using Kasse.Core.Abschluss;
using Kasse.Core.Beleg;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Export;

/// <summary>DATEV-Konten und Kopfdaten des Buchungsstapels.</summary>
public sealed record DatevKonten
{
    public int Kasse { get; init; } = 1000;
    public int Geldtransit { get; init; } = 1360;
    public int Bank { get; init; } = 1200;
    public int Erloese19 { get; init; } = 8400;
    public int Erloese7 { get; init; } = 8300;
    public int ErloeseSteuerfrei { get; init; } = 8100;
    public int Gutscheine { get; init; } = 1590;
    public int Forderungen { get; init; } = 1400;
    public int Kassendifferenz { get; init; } = 2350;
    public int Privat { get; init; } = 1800;
    public int Anzahlungen { get; init; } = 1718;
    public int Beraternummer { get; init; }
    public int Mandantennummer { get; init; }
    public int Sachkontenlaenge { get; init; } = 4;
}

/// <summary>Soll-Buchungen je Z-Bericht → DATEV-"Buchungsstapel"-Flatfile (V13).</summary>
public static class DatevExport
{
    /// <summary>
    /// German culture so amounts get a decimal comma, e.g. 123456 cents → "1234,56".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Postings built by Add always carry a positive cent amount, with Konto as the debit side.
    /// </summary>
    public sealed record Buchung(long BetragCent, int Konto, int Gegenkonto,
        DateOnly Datum, string Beleg, string Text);

    public static IReadOnlyList<Buchung> Buchungen(
        IReadOnlyList<Kassenbericht> abschluesse, DatevKonten k, TimeZoneInfo zone)
    {
        var liste = new List<Buchung>();
        foreach (var z in abschluesse)
        {
            // The date is the local calendar day of the report end, so a late UTC close can land
            // on the next day in zone.
            var tag = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(z.BisUtc, zone).DateTime);
            var beleg = $"Z{z.ZNr}";

            // Sums the report's amounts for the given types, counting types absent from the report
            // as 0.
            long Gv(params GvTyp[] typen) => typen.Sum(t =>
                z.JeGvTyp.TryGetValue(t, out var c) ? c : 0);

            foreach (var s in z.JeSteuersatz)
            {
                // Rates are in basis points: 1900 → 19 % account, 700 → 7 %, any other nonzero
                // rate → tax-free account; rate 0 is skipped here and booked below.
                int erloese = s.SatzBasispunkte == 1900 ? k.Erloese19
                    : s.SatzBasispunkte == 700 ? k.Erloese7 : k.ErloeseSteuerfrei;
                if (s.SatzBasispunkte != 0)
                    Add(s.BruttoCent, k.Kasse, erloese,
                        $"Erlöse {s.SatzBasispunkte / 100.0m:0.#} %");
            }
            // The 0 % total minus the listed types goes to tax-free revenue, e.g. 12000 cents with
            // voucher sales of 2000 → 10000. All listed types except Anfangsbestand get their own
            // postings below.
            Add(z.JeSteuersatz.Where(s => s.SatzBasispunkte == 0)
                    .Sum(s => s.BruttoCent)
                - Gv(GvTyp.MehrzweckgutscheinKauf, GvTyp.MehrzweckgutscheinEinloesung,
                     GvTyp.Forderungsentstehung, GvTyp.Forderungsaufloesung, GvTyp.Geldtransit,
                     GvTyp.DifferenzSollIst, GvTyp.Privateinlage, GvTyp.Privatentnahme,
                     GvTyp.Einzahlung, GvTyp.Auszahlung, GvTyp.Anfangsbestand),
                k.Kasse, k.ErloeseSteuerfrei, "Erlöse steuerfrei");
            Add(Gv(GvTyp.MehrzweckgutscheinKauf, GvTyp.MehrzweckgutscheinEinloesung),
                k.Kasse, k.Gutscheine, "Gutscheine Verkauf/Einlösung");
            Add(Gv(GvTyp.Forderungsentstehung, GvTyp.Forderungsaufloesung),
                k.Kasse, k.Forderungen, "Rechnungen / Zahlungseingang Rechnung");
            Add(Gv(GvTyp.Geldtransit), k.Kasse, k.Bank, "Geldtransit Bank");
            Add(Gv(GvTyp.Privateinlage, GvTyp.Privatentnahme), k.Kasse, k.Privat, "Privateinlage/-entnahme");
            Add(Gv(GvTyp.Einzahlung, GvTyp.Auszahlung), k.Kasse, k.Geldtransit, "Ein-/Auszahlung");
            Add(Gv(GvTyp.DifferenzSollIst), k.Kasse, k.Kassendifferenz, "Kassendifferenz");
            // Every payment type other than cash is booked with Geldtransit in debit and Kasse in
            // credit.
            foreach (var (art, cent) in z.JeZahlart.Where(x => x.Key != Zahlart.Bar))
                Add(cent, k.Geldtransit, k.Kasse, "Zahlung " + Belegdruck.ZahlartText(art));

            // Skips zero. Flips negatives, e.g. -500 with Kasse/8400 becomes 500 with debit 8400
            // and credit Kasse.
            void Add(long cent, int soll, int haben, string text)
            {
                if (cent == 0) return;
                liste.Add(cent > 0
                    ? new Buchung(cent, soll, haben, tag, beleg, text)
                    : new Buchung(-cent, haben, soll, tag, beleg, text));
            }
        }
        return liste;
    }

    /// <summary>Buchungsstapel-EXTF, ';'-getrennt, "0,00"-Beträge, CRLF.</summary>
    public static string Csv(IReadOnlyList<Buchung> b, DatevKonten k, DateTimeOffset jetzt)
    {
        // Min and Max below need a non-empty list.
        if (b.Count == 0) throw new InvalidOperationException("Keine Buchungen im Zeitraum.");
        var von = b.Min(x => x.Datum);
        var bis = b.Max(x => x.Datum);
        var s = new StringBuilder();
        // The timestamp has milliseconds, and the fiscal-year start is January 1 of the earliest
        // posting's year.
        s.Append($"\"EXTF\";700;21;\"Buchungsstapel\";13;{jetzt:yyyyMMddHHmmssfff};" +
                 $";\"BD\";\"\";\"\";{k.Beraternummer};{k.Mandantennummer};" +
                 $"{von.Year}0101;{k.Sachkontenlaenge};{von:yyyyMMdd};{bis:yyyyMMdd};" +
                 "\"Kasse\";\"\";1;0;0;\"EUR\";;\"\";;;\"\";;\"\";\"\"\r\n");
        s.Append("Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;WKZ Umsatz;Kurs;" +
                 "Basis-Umsatz;WKZ Basis-Umsatz;Konto;Gegenkonto (ohne BU-Schlüssel);" +
                 "BU-Schlüssel;Belegdatum;Belegfeld 1;Belegfeld 2;Skonto;Buchungstext\r\n");
        // Each row is marked "S" because Konto is always the debit side. The date is written as
        // ddMM without a year, and quotes are removed from the text so it stays inside its
        // enclosing quotes.
        foreach (var x in b)
            s.Append($"{(x.BetragCent / 100.0m).ToString("0.00", De)};\"S\";\"EUR\";;;;{x.Konto};{x.Gegenkonto};\"\";" +
                     $"{x.Datum:ddMM};\"{x.Beleg}\";\"\";;\"{x.Text.Replace("\"", "")}\"\r\n");
        return s.ToString();
    }
}
