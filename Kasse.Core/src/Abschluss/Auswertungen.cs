/*
 * Builds sales reports from closed receipts and formats a waiter settlement. Bons narrows all
 * receipts to closed, non-training ones inside a UTC window, and Erstellen turns that list into
 * AuswertungsZeile rows for one report kind. Most kinds group the revenue and discount positions
 * by one key, such as article, group, cashier, hour, day, customer, table or rate. They sum
 * quantity and gross cents and count distinct receipts. The payment, guest, cancellation and
 * cash-movement kinds read payments or other position types directly, and Verlauf handles weeks
 * and months, optionally filling empty periods. Kellnerbericht writes a plain-text settlement for
 * one waiter.
 */
using System.Globalization;
using System.Text;
using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Abschluss;

/// <summary>
/// Auswertungen eines Verkaufszeitraums. Alles wird aus den Einzelpositionen und Zahlungen der Bons
/// errechnet – die PositionsArt, der abgebuchte Kunde, der kassierende Bediener.
/// </summary>
public static class Auswertungen
{
    /// <summary>
    /// Display title for each report kind; any kind not listed gets the cash-movement title, which
    /// matches the default branch of Erstellen.
    /// </summary>
    public static string Name(AuswertungArt a) => a switch
    {
        AuswertungArt.Artikel => "Artikel-Hitliste",
        AuswertungArt.Warengruppen => "Warengruppen",
        AuswertungArt.Kassierer => "Kassierer",
        AuswertungArt.Stunden => "Umsatz nach Uhrzeit",
        AuswertungArt.Wochentage => "Umsatz nach Wochentag",
        AuswertungArt.Tage => "Umsatz je Tag",
        AuswertungArt.Wochen => "Umsatz und Rohertrag je Woche",
        AuswertungArt.Monate => "Umsatz und Rohertrag je Monat",
        AuswertungArt.Kunden => "Kunden",
        AuswertungArt.Tische => "Gastro: Umsatz je Tisch",
        AuswertungArt.Kellner => "Gastro: Umsatz je Kellner",
        AuswertungArt.Zahlarten => "Zahlarten",
        AuswertungArt.Gaeste => "Gastro: Gäste-Analyse je Tag",
        AuswertungArt.Steuersaetze => "Umsatz nach Steuersätzen",
        AuswertungArt.Rabatte => "Rabatte",
        AuswertungArt.Stornos => "Stornos (Sofort- und Nachstornos)",
        AuswertungArt.Renner => "Renner und Penner (nach Menge)",
        _ => "Barbewegungen (Ein-/Auszahlungen, Differenzen)",
    };

    /// <summary>Abgeschlossene Bons des Zeitraums ohne Trainingsbons.</summary>
    public static IReadOnlyList<Vorgang> Bons(IEnumerable<Vorgang> alle, DateTimeOffset vonUtc, DateTimeOffset bisUtc)
        => alle.Where(v => v.Status == VorgangStatus.Abgeschlossen && !v.Training
                        && v.AbgeschlossenUtc is { } a && a >= vonUtc && a < bisUtc).ToList();

    /// <summary>
    /// Each call returns a new list. The receipts must have a close time, as Bons guarantees,
    /// because every local-time branch reads AbgeschlossenUtc.Value. Without stamm, names fall back
    /// to numbers and gross profit is null. The von and bis dates are used only by the week and
    /// month kinds.
    /// </summary>
    public static IReadOnlyList<AuswertungsZeile> Erstellen(
        IReadOnlyList<Vorgang> bons, AuswertungArt art, TimeZoneInfo zone, StammdatenService? stamm = null,
        DateOnly? von = null, DateOnly? bis = null)
    {
        // Throws for a receipt without a close time; the conversion keeps the local clock time and
        // offset of the given zone.
        DateTimeOffset Lokal(Vorgang v) => TimeZoneInfo.ConvertTime(v.AbgeschlossenUtc!.Value, zone);

        // Den Umsatz (Erlös-Positionen) gibt es immer wieder – einmal hier lesen, überall danach nutzen.
        var umsatz = bons.SelectMany(v => v.Positionen.Select(p => (v, p))).Where(x => x.p.GvTyp is GvTyp.Umsatz or GvTyp.Rabatt).ToList();

        switch (art)
        {
            case AuswertungArt.Artikel:
                // Only sale positions with an article number count here, so discounts never reach
                // an article row and the inner Umsatz filter keeps everything.
                return umsatz.Where(x => x.p.GvTyp == GvTyp.Umsatz && x.p.ArtikelNr != null)
                    .GroupBy(x => x.p.ArtikelNr!)
                    .Select(g =>
                    {
                        var menge = g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge);
                        // Net is derived per position by taking the tax out of its own gross, then
                        // summed over the article.
                        var netto = g.Sum(x => x.p.BruttoCent - Steuerberechnung.SteuerAusBrutto(x.p.BruttoCent, x.p.SatzBasispunkte));
                        // Gross profit is computed only with master data and a positive purchase
                        // price: for example, 3 units at 120 cents make a cost of 360, and a net
                        // of 1000 then yields 640.
                        long? rohertrag = stamm?.Artikel(g.Key) is { EkNettoCent: > 0 } a
                            ? netto - (long)Math.Round(menge * a.EkNettoCent) : null;
                        // The label is the text of the group's last position; Anzahl counts
                        // distinct receipts, not lines.
                        return new AuswertungsZeile(g.Key, g.Last().p.Text,
                            Menge: menge,
                            UmsatzCent: g.Sum(x => x.p.BruttoCent),
                            RohertragCent: rohertrag,
                            Anzahl: g.Select(x => x.v.Id).Distinct().Count());
                    })
                    .Where(z => z.Menge != 0 || z.UmsatzCent != 0).OrderByDescending(z => z.UmsatzCent).ToList();

            case AuswertungArt.Warengruppen:
            {
                // Warengruppe je Bon-Position über die Artikelnummer in den Stammdaten nachschlagen.
                // Positionen ohne Warengruppe (Rabatte, Sonderzeilen, unbekannte Artikelnummern) fallen
                // in Nummer 0; die Bezeichnung kommt aus den Stammdaten, sonst steht die Nummer da.
                int NrVon(Position p) => p.ArtikelNr != null && stamm?.Artikel(p.ArtikelNr) is { } a ? a.WarengruppeNr : 0;
                // Discount positions have no article number, so they land in group 0 with other
                // unmatched lines; Menge still counts only sale positions.
                return umsatz.GroupBy(x => NrVon(x.p))
                    .Select(g => new AuswertungsZeile(g.Key.ToString(),
                        g.Key == 0 ? "ohne Warengruppe / Rabatte" : (stamm?.Warengruppe(g.Key)?.Bezeichnung ?? g.Key.ToString()),
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderByDescending(z => z.UmsatzCent).ToList();
            }

            case AuswertungArt.Kassierer:
                // Receipts without an operator are pooled under a dash, which serves as both key
                // and label.
                return umsatz.GroupBy(x => x.v.BedienerId ?? "—")
                    .Select(g => new AuswertungsZeile(g.Key, g.Key,
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderByDescending(z => z.UmsatzCent).ToList();

            case AuswertungArt.Stunden:
            {
                // Hours run 0 to 23 in the local zone; key 9 gets the label 09:00–09:59. Sorting
                // parses the key because a string sort would put 10 before 9. Hours without sales
                // produce no row.
                return umsatz.GroupBy(x => Lokal(x.v).Hour)
                    .Select(g => new AuswertungsZeile(g.Key.ToString(), $"{g.Key:00}:00–{g.Key:00}:59",
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderBy(z => int.Parse(z.Schluessel)).ToList();
            }

            case AuswertungArt.Wochentage:
            {
                // A fixed German culture supplies the weekday names regardless of the machine's
                // culture.
                var deutsch = new System.Globalization.CultureInfo("de-DE");
                // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives Monday 0 and Sunday 6.
                // DayNames starts at Sunday, so key+1 modulo 7 maps back: key 0 gives index 1
                // (Montag) and key 6 gives index 0 (Sonntag).
                return umsatz.GroupBy(x => ((int)Lokal(x.v).DayOfWeek + 6) % 7)   // 0 = Montag
                    .Select(g => new AuswertungsZeile(g.Key.ToString(), deutsch.DateTimeFormat.DayNames[(g.Key + 1) % 7],
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderBy(z => int.Parse(z.Schluessel)).ToList();
            }

            case AuswertungArt.Tage:
            {
                // The yyyy-MM-dd key sorts chronologically as a plain string; the day comes from
                // the local clock time, not the UTC date.
                return umsatz.GroupBy(x => DateOnly.FromDateTime(Lokal(x.v).DateTime))
                    .Select(g => new AuswertungsZeile(g.Key.ToString("yyyy-MM-dd"),
                        g.Key.ToString("ddd dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")),
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderBy(z => z.Schluessel).ToList();
            }

            case AuswertungArt.Kunden:
                // Receipts without a customer share an empty key labelled ohne Kunde; known
                // customers show their Anzeige text, and unknown numbers show the number itself.
                return umsatz.GroupBy(x => x.v.KundeNr ?? "")
                    .Select(g => new AuswertungsZeile(g.Key,
                        g.Key.Length == 0 ? "ohne Kunde" : (stamm?.Kunde(g.Key)?.Anzeige ?? g.Key),
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderByDescending(z => z.UmsatzCent).ToList();

            case AuswertungArt.Tische:
                // Table -1 stands for receipts without a table and 0 for take-away. The numeric
                // sort puts -1 first and then tables in ascending order.
                return umsatz.GroupBy(x => x.v.TischNr ?? -1)
                    .Select(g => new AuswertungsZeile(g.Key.ToString(),
                        g.Key switch { -1 => "ohne Tisch (Thekenverkauf)", 0 => "Außer Haus (Tisch 0)", _ => "Tisch " + g.Key },
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderBy(z => int.Parse(z.Schluessel)).ToList();

            // When no table waiter is set, the rows coincide with the cashier report.
            case AuswertungArt.Kellner:
                // Es zählt der Kellner, der den Tisch bedient hat, sonst der Bediener.
                return umsatz.GroupBy(x => x.v.TischKellner ?? x.v.BedienerId ?? "—")
                    .Select(g => new AuswertungsZeile(g.Key, g.Key,
                        Menge: g.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                        UmsatzCent: g.Sum(x => x.p.BruttoCent),
                        RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderByDescending(z => z.UmsatzCent).ToList();

            case AuswertungArt.Zahlarten:
                // Reads payments instead of positions: every payment of every receipt is grouped
                // by its own label, or else by the printed text of its payment type. Menge stays 0
                // and UmsatzCent is the paid amount.
                return bons.SelectMany(v => v.Zahlungen.Select(z => (v, z)))
                    .GroupBy(x => x.z.Bezeichnung ?? Beleg.Belegdruck.ZahlartText(x.z.Zahlart))
                    .Select(g => new AuswertungsZeile(g.Key, g.Key,
                        Menge: 0, UmsatzCent: g.Sum(x => x.z.BetragCent), RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .OrderByDescending(z => z.UmsatzCent).ToList();

            case AuswertungArt.Gaeste:
                // Gäste-Analyse: je Tag die Zahl der Gäste, die Bonanzahl, der Umsatz – und Umsatz je Gast.
                // Tage ohne erfasste Gäste werden trotzdem angezeigt (Gäste = 0).
                return bons.GroupBy(v => DateOnly.FromDateTime(Lokal(v).DateTime)).OrderBy(g => g.Key)
                    .Select(g =>
                    {
                        // A receipt without a guest count contributes 0 guests.
                        var gaeste = g.Sum(v => v.Gaeste ?? 0);
                        var umsatzCent = g.Sum(v => v.Positionen.Where(p => p.GvTyp is GvTyp.Umsatz or GvTyp.Rabatt).Sum(p => p.BruttoCent));
                        // The per-guest figure is an integer cent division that drops the
                        // remainder: 10000 cents over 3 guests shows 3333.
                        var je = gaeste > 0 ? "   je Gast " + Betrag.AlsAnzeige(umsatzCent / gaeste) + " €" : "   (keine Gästezahl erfasst)";
                        // Menge carries the guest total here, and Anzahl counts all receipts of
                        // the day.
                        return new AuswertungsZeile(g.Key.ToString("yyyy-MM-dd"),
                            g.Key.ToString("ddd dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) + je,
                            Menge: gaeste, UmsatzCent: umsatzCent, RohertragCent: null, Anzahl: g.Count());
                    }).ToList();

            case AuswertungArt.Wochen:
            case AuswertungArt.Monate:
                // The delegate does the same local conversion as Lokal; only this branch passes
                // von and bis on.
                return Verlauf(umsatz, art == AuswertungArt.Monate, v => TimeZoneInfo.ConvertTime(v.AbgeschlossenUtc!.Value, zone), stamm, von, bis);

            case AuswertungArt.Steuersaetze:
                // Wie im Kassenbericht: je Kennzeichen und Satz, die Steuer je Bon aus dessen Brutto herausgerechnet.
                return umsatz.GroupBy(x => (x.p.SteuerKennzeichen, x.p.SatzBasispunkte))
                    .Select(g =>
                    {
                        // Gross is summed over the whole rate group; net is derived as gross minus
                        // tax.
                        var brutto = g.Sum(x => x.p.BruttoCent);
                        // Tax is taken out of each receipt's gross for this rate and then added
                        // up, so rounding happens once per receipt, not once for the group total.
                        var steuer = g.GroupBy(x => x.v.Id).Sum(b => Steuerberechnung.SteuerAusBrutto(b.Sum(x => x.p.BruttoCent), g.Key.SatzBasispunkte));
                        // Basis points are divided by 100 for display, so 1900 prints as 19 % and
                        // 700 as 7 %. Rows sort by the tax code using ordinal comparison.
                        return new AuswertungsZeile(g.Key.SteuerKennzeichen,
                            $"{g.Key.SteuerKennzeichen} ({g.Key.SatzBasispunkte / 100m:0.##} %)  Steuer {Betrag.AlsAnzeige(steuer)} €  netto {Betrag.AlsAnzeige(brutto - steuer)} €",
                            Menge: 0, UmsatzCent: brutto, RohertragCent: null, Anzahl: g.Select(x => x.v.Id).Distinct().Count());
                    })
                    .OrderBy(z => z.Schluessel, StringComparer.Ordinal).ToList();

            case AuswertungArt.Rabatte:
                // Rabattposten samt ihren Stornozeilen, je Rabattsatz; Betragsrabatte bilden eine Zeile.
                return umsatz.Where(x => x.p.GvTyp == GvTyp.Rabatt)
                    .GroupBy(x => x.p.RabattProzent)
                    .Select(g => new AuswertungsZeile(g.Key?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
                        g.Key is { } r ? $"Rabatt {r:0.##} %" : "Rabatt als Betrag",
                        Menge: 0, UmsatzCent: g.Sum(x => x.p.BruttoCent), RohertragCent: null,
                        Anzahl: g.Select(x => x.v.Id).Distinct().Count()))
                    .Where(z => z.UmsatzCent != 0).OrderBy(z => z.UmsatzCent).ToList();

            case AuswertungArt.Stornos:
                // Wie im Kassenbericht: Sofortstornos sind die Zeilen ohne positiven Betrag mit Bezug auf
                // eine stornierte Zeile; ein Nachstorno-Beleg zählt als eine Zeile.
                return bons.OrderBy(v => v.AbgeschlossenUtc)
                    .SelectMany(v => v.ReferenzVorgangId is not null
                        ? new[] { new AuswertungsZeile(v.BonNr?.ToString() ?? "", $"{Lokal(v):dd.MM.yyyy HH:mm}  Nachstorno  ({v.BedienerId})", 0, v.SummeCent, null, 1) }
                        : v.Positionen.Where(p => p.StorniertPosNr is not null && p.BruttoCent <= 0)
                            .Select(p => new AuswertungsZeile(v.BonNr?.ToString() ?? "", $"{Lokal(v):dd.MM.yyyy HH:mm}  {p.Text}  ({v.BedienerId})", 0, p.BruttoCent, null, 1)))
                    .ToList();

            case AuswertungArt.Renner:
            {
                // Die Artikel-Hitliste nach Menge; mit Stammdaten folgen die aktiven Artikel ohne Verkauf.
                var verkauft = Erstellen(bons, AuswertungArt.Artikel, zone, stamm);
                // Unsold means active in master data and absent as a key from the sold rows;
                // without stamm this part is empty.
                var ohne = stamm?.Artikel().Where(a => a.Aktiv && verkauft.All(z => z.Schluessel != a.Nummer))
                    .Select(a => new AuswertungsZeile(a.Nummer, a.Bezeichnung, 0, 0, null, 0)) ?? [];
                // Sold rows are ranked by quantity, with ties broken by revenue, and the unsold
                // articles follow with zeros in master-data order.
                return [.. verkauft.OrderByDescending(z => z.Menge).ThenByDescending(z => z.UmsatzCent), .. ohne];
            }

            // Reached by every kind not matched above, which includes the cash-movement report.
            default:
                // Barbewegungen: alles, was nicht aus dem Warenverkauf kommt – Ein-/Auszahlungen,
                // Differenzen, Anfangsbestand, Privatein-/-entnahmen, Geldtransit, Lohnzahlungen, Trinkgeld.
                var geld = new[] { GvTyp.Einzahlung, GvTyp.Auszahlung, GvTyp.Privateinlage, GvTyp.Privatentnahme,
                    GvTyp.Geldtransit, GvTyp.DifferenzSollIst, GvTyp.Anfangsbestand, GvTyp.Lohnzahlung,
                    GvTyp.TrinkgeldAN, GvTyp.TrinkgeldAG };
                // One row per matching position in closing order; the label prints the enum name
                // of the position type, and Anzahl is always 1.
                return bons.SelectMany(v => v.Positionen.Where(p => geld.Contains(p.GvTyp)).Select(p => (v, p)))
                    .OrderBy(x => x.v.AbgeschlossenUtc)
                    .Select(x => new AuswertungsZeile(x.v.BonNr?.ToString() ?? "",
                        $"{Lokal(x.v):dd.MM.yyyy HH:mm}  {x.p.GvTyp}  {x.p.Text}  ({x.v.BedienerId})",
                        Menge: 0, UmsatzCent: x.p.BruttoCent, RohertragCent: null, Anzahl: 1))
                    .ToList();
        }
    }

    /// <summary>
    /// Returns the Monday of d's week: Monday steps back 0 days and Sunday steps back (0+6)%7 = 6
    /// days.
    /// </summary>
    public static DateOnly Wochenbeginn(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>Umsatz und Rohertrag je Woche bzw. Monat; mit Zeitraum auch für Wochen oder Monate ohne Umsatz.</summary>
    private static IReadOnlyList<AuswertungsZeile> Verlauf(List<(Vorgang v, Position p)> umsatz, bool monate,
        Func<Vorgang, DateTimeOffset> lokal, StammdatenService? stamm, DateOnly? von, DateOnly? bis)
    {
        // Every date maps to the start of its block, either the first of the month or the Monday
        // of the week, so it serves as the dictionary key.
        DateOnly Block(DateOnly d) => monate ? new(d.Year, d.Month, 1) : Wochenbeginn(d);
        DateOnly Nachfolger(DateOnly d) => monate ? d.AddMonths(1) : d.AddDays(7);
        // Week labels use the ISO week number and ISO year, which can differ from the calendar
        // year around New Year, followed by the Monday–Sunday range.
        string Bezeichnung(DateOnly d) => monate
            ? d.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("de-DE"))
            : $"KW {ISOWeek.GetWeekOfYear(d.ToDateTime(TimeOnly.MinValue)):00}/{ISOWeek.GetYear(d.ToDateTime(TimeOnly.MinValue))} ({d:dd.MM.}–{d.AddDays(6):dd.MM.})";

        // Rohertrag: Netto der Ware abzüglich des Einkaufspreises (EkNettoCent) aus den Artikelstammdaten.
        // Ohne Artikelstammdaten gibt es keinen Einstand – dann null.
        long Rohertrag(Position p)
        {
            // Net is taken per position, so discounts reduce gross profit by their net amount.
            var netto = p.BruttoCent - Steuerberechnung.SteuerAusBrutto(p.BruttoCent, p.SatzBasispunkte);
            // Cost applies only to sale positions with a known article and a positive purchase
            // price; other positions count their full net as gross profit.
            long einstand = p.GvTyp == GvTyp.Umsatz && p.ArtikelNr is { } nr && stamm?.Artikel(nr) is { EkNettoCent: > 0 } a
                ? (long)Math.Round(p.Menge * a.EkNettoCent) : 0;
            return netto - einstand;
        }

        // Maps each block start to its revenue lines, using the local date of the receipt's close.
        var gruppen = umsatz.GroupBy(x => Block(DateOnly.FromDateTime(lokal(x.v).DateTime))).ToDictionary(g => g.Key, g => g.ToList());
        // The sorted set yields blocks in chronological order and absorbs duplicates when the date
        // range is added.
        var blockBeginne = new SortedSet<DateOnly>(gruppen.Keys);
        // Gaps are filled only when both dates are given and in order. Filling starts at the block
        // containing von and adds blocks while their start is not after bis, so a mid-month von
        // still adds that whole month.
        if (von is { } v0 && bis is { } b0 && v0 <= b0)
            for (var d = Block(v0); d <= b0; d = Nachfolger(d)) blockBeginne.Add(d);

        return blockBeginne.Select(d =>
        {
            // A block that was added only by the range has no lines and yields zeros.
            var t = gruppen.GetValueOrDefault(d) ?? [];
            return new AuswertungsZeile(d.ToString("yyyy-MM-dd"), Bezeichnung(d),
                Menge: t.Where(x => x.p.GvTyp == GvTyp.Umsatz).Sum(x => x.p.Menge),
                UmsatzCent: t.Sum(x => x.p.BruttoCent),
                RohertragCent: stamm is null ? null : t.Sum(x => Rohertrag(x.p)),
                Anzahl: t.Select(x => x.v.Id).Distinct().Count());
        }).ToList();
    }

    /// <summary>Aufstellung der Kellner-Abrechnung: was in dem Zeitraum an Tischen bezahlt wurde – das
    /// Bargeld, das der Kellner am Tagesende abrechnet. Mit unbezahlten Resttischen daneben, damit klar
    /// bleibt, was noch offen ist.</summary>
    public static string Kellnerbericht(IReadOnlyList<Vorgang> bons, IReadOnlyList<Vorgang> offeneTische,
        string kellner, DateTimeOffset vonLokal, DateTimeOffset bisLokal)
    {
        // A receipt belongs to the waiter by its table waiter, or else by its operator, which is
        // the same rule as the Kellner report. The from and to times are only printed, not used
        // for filtering.
        var eigeneBons = bons.Where(v => (v.TischKellner ?? v.BedienerId) == kellner).ToList();
        var s = new System.Text.StringBuilder();
        s.AppendLine("KELLNERBERICHT");
        s.AppendLine(kellner);
        s.AppendLine($"{vonLokal:dd.MM.yyyy HH:mm} – {bisLokal:dd.MM.yyyy HH:mm}");
        // Labels are padded to 28 and values to 12 characters, so every row lines up with this
        // 40-character rule.
        s.AppendLine(new string('-', 40));

        // Revenue counts sale and discount positions, as in the report rows.
        var umsatzCent = eigeneBons.Sum(v => v.Positionen.Where(p => p.GvTyp is GvTyp.Umsatz or GvTyp.Rabatt).Sum(p => p.BruttoCent));
        s.AppendLine($"{"Bons",-28}{eigeneBons.Count,12}");
        s.AppendLine($"{"Gäste",-28}{eigeneBons.Sum(v => v.Gaeste ?? 0),12}");
        s.AppendLine($"{"Umsatz",-28}{Betrag.AlsAnzeige(umsatzCent),12}");
        s.AppendLine();
        // Nach Zahlungsart aufgeteilt, damit beim Abliefern am Tagesende auch die Kartenumsätze dastehen.
        foreach (var g in eigeneBons.SelectMany(v => v.Zahlungen).GroupBy(z => z.Bezeichnung ?? Beleg.Belegdruck.ZahlartText(z.Zahlart)).OrderBy(g => g.Key))
            s.AppendLine($"{g.Key,-28}{Betrag.AlsAnzeige(g.Sum(z => z.BetragCent)),12}");

        // Trinkgeld in beide Richtungen aus den Trinkgeld-Positionen: positive Beträge erhalten,
        // negative bar ausgezahlt.
        var trinkgeld = eigeneBons.SelectMany(Kassiervorgang.SichtbarePositionen).Where(p => p.GvTyp == GvTyp.TrinkgeldAN).ToList();
        var erhalten = trinkgeld.Where(p => p.BruttoCent > 0).Sum(p => p.BruttoCent);
        // Paid-out tips are negative positions; negating their sum prints them as a positive
        // amount.
        var aus = -trinkgeld.Where(p => p.BruttoCent < 0).Sum(p => p.BruttoCent);
        if (erhalten != 0) s.AppendLine($"{"Trinkgeld Personal erhalten",-28}{Betrag.AlsAnzeige(erhalten),12}");
        if (aus != 0) s.AppendLine($"{"Trinkgeld bar ausgezahlt",-28}{Betrag.AlsAnzeige(aus),12}");

        // Only cash payments make up the amount to hand in; card and other payments stay out of
        // this total.
        var bar = eigeneBons.SelectMany(v => v.Zahlungen).Where(z => z.Zahlart == Zahlart.Bar).Sum(z => z.BetragCent);
        s.AppendLine(new string('-', 40));
        s.AppendLine($"{"Abzurechnen bar",-28}{Betrag.AlsAnzeige(bar),12}");

        // Open tables match on the table waiter alone, with no fallback to the operator.
        var offen = offeneTische.Where(v => v.TischKellner == kellner).ToList();
        if (offen.Count > 0)
        {
            s.AppendLine();
            s.AppendLine("Noch offene Tische:");
            foreach (var v in offen)
                s.AppendLine($"  {(v.TischNr == 0 ? "Außer Haus" : "Tisch " + v.TischNr),-26}{Betrag.AlsAnzeige(v.SummeCent),12}");
        }
        return s.ToString();
    }
}
