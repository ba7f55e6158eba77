/*
 * Builds printer layouts as lists of typed print lines, and renders them as plain text. Zeilen
 * assembles the final receipt: test or training banners, an optional logo, the business header,
 * the receipt kind and number, positions, total, payments, a tax table per rate, and then either
 * TSE data with a QR code or a TSE-failure note. Zwischenbon builds an interim bill the same way,
 * and Bewirtungsformular builds a blank hospitality form. Each builder has local helpers that cut
 * or center text to the line width, taken from the settings or else from Breite. LinksRechtsZeilen
 * and Teilen wrap text that is too long.
 */
using System.Globalization;
using System.Text;
using Kasse.Core.Fiskal;
using Kasse.Core.Geld;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;
using Kasse.Core.Verkauf;

namespace Kasse.Core.Beleg;

/// <summary>
/// Belegtext für den Bondrucker (Standardbreite 42 Zeichen).
/// </summary>
public static class Belegdruck
{
    /// <summary>
    /// Line width used when no settings are passed; Bewirtungsformular also takes it as its
    /// default.
    /// </summary>
    public const int Breite = 42;

    /// <summary>
    /// Barcode-Inhalt für die Bonnummer: das Präfix "BON" und die Nummer.
    /// </summary>
    public static string BonBarcode(long bonNr)
        => "BON" + bonNr.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Liest die Bonnummer aus einem Barcode im Format von
    /// <see cref="BonBarcode"/>: das Präfix und danach nur Ziffern.
    /// </summary>
    public static long? BonAusBarcode(string text)
        => text.Length > 3
            && text.StartsWith("BON", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(text.AsSpan(3), NumberStyles.None, null, out var nr)
                ? nr
                : null;

    /// <summary>
    /// Renders each line from Zeilen as one text line. A QR line becomes a marker line followed by
    /// its payload, a barcode becomes an inline marker, and a logo becomes a marker only. Every
    /// other kind prints its text as stored, so centered lines keep their left padding.
    /// </summary>
    public static string Text(Vorgang v, Unternehmer u, TimeZoneInfo zeitzone,
        bool simulatorTse, BelegEinstellungen? e = null)
    {
        var sb = new StringBuilder();
        foreach (var zeile in Zeilen(v, u, zeitzone, simulatorTse, e))
        {
            if (zeile.Art == DruckArt.QrCode)
            {
                sb.AppendLine("[QR-Code]");
                sb.AppendLine(zeile.Text);
            }
            else if (zeile.Art == DruckArt.Barcode)
            {
                sb.AppendLine("[Barcode " + zeile.Text + "]");
            }
            else if (zeile.Art == DruckArt.Logo)
            {
                sb.AppendLine("[Logo]");
            }
            else
            {
                sb.AppendLine(zeile.Text);
            }
        }
        return sb.ToString();
    }

    public static IReadOnlyList<DruckZeile> Zeilen(Vorgang v, Unternehmer u, TimeZoneInfo zeitzone,
        bool simulatorTse, BelegEinstellungen? e = null)
    {
        // Settings can override the width; every helper below cuts to this value.
        var breite = e?.Zeichen ?? Breite;
        var liste = new List<DruckZeile>();
        // Cuts overlong text, e.g. at width 42 a 50-character text keeps its first 42 characters.
        void Zeile(string s = "")
            => liste.Add(new DruckZeile(DruckArt.Normal,
                s.Length > breite ? s[..breite] : s));
        // Pads only on the left, by half the free space using integer division: at width 42 a
        // 9-character text gets (42-9)/2 = 16 spaces. Text at or above the width is cut instead.
        void Mitte(string s)
            => liste.Add(new DruckZeile(DruckArt.Mittig,
                s.Length >= breite ? s[..breite] : new string(' ', (breite - s.Length) / 2) + s));
        // Caps large print at half the width, e.g. 21 characters at width 42.
        void Gross(string s)
            => liste.Add(new DruckZeile(DruckArt.Gross,
                s.Length > breite / 2 ? s[..(breite / 2)] : s));
        void Lr(string l, string r)
        {
            foreach (var z in LinksRechtsZeilen(l, r, breite)) Zeile(z);
        }
        // Splits on '\n' and strips a trailing '\r', so both LF and CRLF text work; empty lines
        // are dropped and a null text prints nothing.
        void Textblock(string? text)
        {
            foreach (var t in (text ?? "").Split('\n')
                .Select(t => t.TrimEnd('\r'))
                .Where(t => t.Length > 0))
                Mitte(t);
        }
        // Converts to the configured zone before formatting, so stored times print as local
        // wall-clock time.
        string Zeit(DateTimeOffset t)
            => TimeZoneInfo.ConvertTime(t, zeitzone).ToString("dd.MM.yyyy HH:mm:ss");

        // Banners come first so they head the receipt; a simulator receipt in training mode gets
        // both.
        if (simulatorTse)
        {
            Mitte("*** TEST – KEIN BELEG ***");
            Mitte("TSE-Simulator");
            Zeile();
        }
        if (v.Training)
        {
            Mitte("*** TRAINING – KEIN BELEG ***");
            Zeile();
        }

        // The logo line carries no text and only marks where the image goes.
        if (e?.Logo is not null)
        {
            liste.Add(new DruckZeile(DruckArt.Logo, ""));
        }

        Gross(u.Name);
        Mitte(u.Strasse);
        Mitte(u.PlzOrt);
        if (!string.IsNullOrWhiteSpace(u.Steuernummer)) Mitte("St.-Nr. " + u.Steuernummer);
        if (!string.IsNullOrWhiteSpace(u.UstId)) Mitte("USt-IdNr. " + u.UstId);
        // The note appears only when the settings flag the number as missing and also record when
        // it was applied for.
        if (e is not null && e.SteuernummerFehlt && e.SteuernummerBeantragtSeit is not null)
            Mitte("Steuernummer beantragt");
        Textblock(e?.Kopftext);
        Zeile(new string('-', breite));
        // An aborted transaction is labelled BONABBRUCH even if it references another one;
        // otherwise a reference id marks a cancellation.
        var beleg = v.Status == VorgangStatus.Abgebrochen ? "BONABBRUCH"
            : v.ReferenzVorgangId is null ? "BELEG" : "STORNO-BELEG";
        // Uses the completion time, falling back to the opening time while a transaction is not
        // completed.
        Lr($"{beleg} Nr. {v.BonNr}", Zeit(v.AbgeschlossenUtc ?? v.EroeffnetUtc));
        if (v.BedienerId is not null) Zeile("Bediener: " + v.BedienerId);
        if (v.KundeNr is not null) Zeile("Kunde: " + v.KundeNr);
        // Table number 0 stands for take-away; a null table prints no line at all.
        if (v.TischNr is { } tischNr)
        {
            var tischZeile = tischNr == 0 ? "Außer Haus" : "Tisch " + tischNr;
            tischZeile += v.Gaeste is { } gaeste ? $"   Gäste: {gaeste}" : "";
            Zeile(tischZeile);
        }
        Zeile(new string('-', breite));

        var positionen = Kassiervorgang.SichtbarePositionen(v);
        // Claim positions are not listed as items. They are subtracted from the total and appear
        // as negative lines after the payments.
        var forderungen = positionen
            .Where(p => p.GvTyp == GvTyp.Forderungsentstehung)
            .ToList();
        // All visible positions go in as the second argument even though the claims are removed
        // from the first.
        foreach (var zeile in BelegPositionen.Zusammenfassen(positionen.Except(forderungen), positionen))
        {
            // The amount and tax mark are right-aligned; long item text wraps onto further lines.
            Lr(zeile.Text, zeile.BruttoCent.AlsAnzeige() + " " + zeile.SteuerKennzeichen);
            // The quantity detail appears only for quantities other than 1, and never for
            // discounts.
            if (zeile.Menge != 1m && zeile.GvTyp is not (GvTyp.Rabatt))
                Zeile($"  {zeile.Menge:0.###} {zeile.Einheit} x {zeile.EinzelpreisCent.AlsAnzeige()}");
            if (zeile.Zusatztext is { } zusatz)
                foreach (var z in Teilen("  " + zusatz, breite)) Zeile(z);
            // Suppressed when the whole transaction is take-away (table 0), where every item would
            // say so.
            if (zeile.AusserHaus && v.TischNr != 0) Zeile("  außer Haus");
        }
        Zeile(new string('-', breite));
        // Added directly rather than through Gross, so it is not cut to half width. For example, a
        // sum of 2500 cents with a 1000-cent claim shows 1500 cents.
        liste.Add(new DruckZeile(DruckArt.Gross,
            "SUMME EUR " + (v.SummeCent - forderungen.Sum(p => p.BruttoCent)).AlsAnzeige()));

        // The label prefers the payment's own description. The amount prefers the tendered sum, so
        // cash handed over is shown, with the change following.
        foreach (var z in v.Zahlungen)
            Lr(z.Bezeichnung ?? ZahlartText(z.Zahlart), (z.GegebenCent ?? z.BetragCent).AlsAnzeige());
        foreach (var forderung in forderungen)
            Lr(forderung.Text, (-forderung.BruttoCent).AlsAnzeige());
        // The change line is printed only when change is due.
        if (v.RueckgeldCent != 0)
            Lr("Rückgeld", v.RueckgeldCent.AlsAnzeige());

        Zeile();
        Lr("Satz        Netto     Steuer", "Brutto");
        // Groups all visible positions, claims included, by tax mark and rate, skipping types
        // without tax, and sorts the groups by mark.
        foreach (var satz in positionen
            .Where(p => !Kassiervorgang.OhneSteuer.Contains(p.GvTyp))
            .GroupBy(p => (p.SteuerKennzeichen, p.SatzBasispunkte))
            .OrderBy(g => g.Key.SteuerKennzeichen))
        {
            var brutto = satz.Sum(p => p.BruttoCent);
            // Tax is derived once from each group's gross sum, so rounding happens per rate rather
            // than per item.
            var steuer = Steuerberechnung.SteuerAusBrutto(brutto, satz.Key.SatzBasispunkte);
            // Basis points to percent: 1900 prints as 19 and 550 prints as 5.5.
            var prozent = (satz.Key.SatzBasispunkte / 100m).ToString("0.##");
            var kennung = $"{satz.Key.SteuerKennzeichen}={prozent}%";
            // Column widths 9+9+10+14 add up to 42; at a narrower width Zeile cuts the gross
            // column.
            Zeile($"{kennung,-9}" +
                $"{(brutto - steuer).AlsAnzeige(),9}{steuer.AlsAnzeige(),10}{brutto.AlsAnzeige(),14}");
        }
        Zeile(new string('-', breite));

        // Without settings the QR code is printed.
        var qrDrucken = e?.QrCodeDrucken ?? true;
        if (v.TseAbschluss is { } tx)
        {
            if (!qrDrucken)
            {
                // Ohne QR-Code-Druck stehen die TSE-Angaben als Text auf dem Bon.
                Zeile("Kasse: " + v.KasseSeriennummer);
                Zeile("TSE: " + tx.TseSeriennummer);
                Zeile("Transaktion: " + tx.TransaktionsNummer);
                Zeile("Signaturzähler: " + tx.SignaturZaehler);
                Zeile("Start: " + Zeit(tx.StartZeit));
                // A completed TSE transaction must carry LogZeit; .Value throws
                // InvalidOperationException on null.
                Zeile("Ende:  " + Zeit(tx.LogZeit!.Value));
                Zeile("Signatur:");
                foreach (var z in Teilen(tx.Signatur ?? "", breite)) Zeile(z);
                Zeile();
            }
            // The payload is built from the register serial and the transaction.
            liste.Add(new DruckZeile(DruckArt.QrCode, QrCode.Inhalt(v.KasseSeriennummer, tx)));
        }
        else
        {
            // Without a TSE transaction the receipt still names the register and states the reason
            // when one is known.
            Zeile("Kasse: " + v.KasseSeriennummer);
            Mitte("TSE ausgefallen");
            if (v.TseFehler is not null) Zeile("Grund: " + v.TseFehler);
        }

        Zeile();
        // The barcode is added only when enabled and a receipt number exists.
        if (e?.BonNrBarcode == true && v.BonNr is { } bonNr)
            liste.Add(new DruckZeile(DruckArt.Barcode, BonBarcode(bonNr)));
        Textblock(e?.Fusstext);

        return liste;
    }

    /// <summary>
    /// Zwischenrechnung für die Bestellung – keine Rechnung. Trägt den Hinweis,
    /// den Beleg erst nach der Bezahlung zu verlangen, und die TSE-Daten,
    /// sofern eine Transaktion vorliegt.
    /// </summary>
    public static IReadOnlyList<DruckZeile> Zwischenbon(Vorgang v, Unternehmer u,
        TimeZoneInfo zeitzone, TseTransaktion? tx, DateTimeOffset jetzt,
        BelegEinstellungen? e = null)
    {
        // Uses the same width rule and helpers as Zeilen, but has no Gross or Textblock helper.
        var breite = e?.Zeichen ?? Breite;
        var liste = new List<DruckZeile>();

        void Zeile(string s = "")
            => liste.Add(new DruckZeile(DruckArt.Normal, s.Length > breite ? s[..breite] : s));
        void Mitte(string s)
            => liste.Add(new DruckZeile(DruckArt.Mittig,
                s.Length >= breite ? s[..breite] : new string(' ', (breite - s.Length) / 2) + s));
        void Lr(string l, string r)
        {
            foreach (var z in LinksRechtsZeilen(l, r, breite)) Zeile(z);
        }
        string Zeit(DateTimeOffset t)
            => TimeZoneInfo.ConvertTime(t, zeitzone).ToString("dd.MM.yyyy HH:mm:ss");

        // Added directly, so the name is not cut to half width.
        liste.Add(new DruckZeile(DruckArt.Gross, u.Name));
        Mitte(u.Strasse);
        Mitte(u.PlzOrt);
        Zeile(new string('-', breite));
        liste.Add(new DruckZeile(DruckArt.Gross, "ZWISCHENRECHNUNG"));
        Mitte("Keine Rechnung – bitte erst nach");
        Mitte("der Bezahlung den Beleg verlangen");
        // The timestamp is the passed-in jetzt, because an open order has no completion time yet.
        Lr(v.TischNr != 0 ? "Tisch " + v.TischNr : "Außer Haus", Zeit(jetzt));
        // The table's waiter takes precedence over the operator.
        if ((v.TischKellner ?? v.BedienerId) is { } bediener) Zeile("Bedienung: " + bediener);
        Zeile(new string('-', breite));

        var positionen = Kassiervorgang.SichtbarePositionen(v);
        // On the interim bill claims are not separated, so they count as ordinary items and in the
        // total.
        foreach (var zeile in BelegPositionen.Zusammenfassen(positionen, positionen))
        {
            Lr(zeile.Text, zeile.BruttoCent.AlsAnzeige() + " " + zeile.SteuerKennzeichen);
            if (zeile.Menge != 1m && zeile.GvTyp is not (GvTyp.Rabatt))
                Zeile($"  {zeile.Menge:0.###} {zeile.Einheit} x {zeile.EinzelpreisCent.AlsAnzeige()}");
        }
        Zeile(new string('-', breite));
        // Shows the full sum including claims; an amount already paid follows only when it is
        // non-zero.
        liste.Add(new DruckZeile(DruckArt.Gross, "SUMME EUR " + v.SummeCent.AlsAnzeige()));
        if (v.BezahltCent != 0) Lr("bereits bezahlt", v.BezahltCent.AlsAnzeige());

        Zeile();
        // A compact tax line per rate with tax and gross only, without net or fixed columns.
        foreach (var satz in positionen
            .Where(p => !Kassiervorgang.OhneSteuer.Contains(p.GvTyp))
            .GroupBy(p => (p.SteuerKennzeichen, p.SatzBasispunkte))
            .OrderBy(g => g.Key.SteuerKennzeichen))
        {
            var brutto = satz.Sum(p => p.BruttoCent);
            var steuer = Steuerberechnung.SteuerAusBrutto(brutto, satz.Key.SatzBasispunkte);
            var prozent = (satz.Key.SatzBasispunkte / 100m).ToString("0.##");
            Zeile($"{satz.Key.SteuerKennzeichen}={prozent}%  MwSt {steuer.AlsAnzeige()}" +
                $"  Brutto {brutto.AlsAnzeige()}");
        }
        Zeile(new string('-', breite));

        Zeile("Kasse: " + v.KasseSeriennummer);
        if (tx is not null)
        {
            Zeile("TSE: " + tx.TseSeriennummer);
            Zeile("Transaktion: " + tx.TransaktionsNummer + "  Zähler: " + tx.SignaturZaehler);
            Zeile("Start: " + Zeit(tx.StartZeit));
            // Unlike Zeilen, the end time is optional because the transaction may still be
            // running.
            if (tx.LogZeit is { } ende) Zeile("Ende:  " + Zeit(ende));
            Zeile("Signatur:");
            foreach (var z in Teilen(tx.Signatur ?? "", breite)) Zeile(z);
        }
        else Mitte("TSE ausgefallen");
        return liste;
    }

    /// <summary>
    /// Vordruck für die Bewirtungsangaben nach § 4 Abs. 5 Satz 1 Nr. 2 EStG:
    /// bewirtete Personen, Anlass, Trinkgeld, Ort und Datum sowie die
    /// Unterschrift des Bewirtenden.
    /// </summary>
    public static IReadOnlyList<DruckZeile> Bewirtungsformular(int breite = Breite)
    {
        var liste = new List<DruckZeile>();
        void Zeile(string s = "")
            => liste.Add(new DruckZeile(DruckArt.Normal,
                s.Length > breite ? s[..breite] : s));

        // Underscore rows give full-width lines to write on; blank lines between them leave room
        // for handwriting.
        Zeile(new string('=', breite));
        liste.Add(new DruckZeile(DruckArt.Gross, "BEWIRTUNGSBELEG"));
        foreach (var z in Teilen(
            "Angaben zum Nachweis der Höhe und der betrieblichen "
            + "Veranlassung von Bewirtungsaufwendungen "
            + "(§ 4 Abs. 5 Satz 1 Nr. 2 EStG)", breite))
            Zeile(z);
        Zeile();
        Zeile("Bewirtete Person(en):");
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile("Anlass der Bewirtung:");
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile("Trinkgeld:  ___________ EUR");
        Zeile();
        Zeile("Ort, Datum:");
        Zeile();
        Zeile(new string('_', breite));
        Zeile();
        Zeile("Unterschrift des Bewirtenden:");
        Zeile();
        Zeile();
        Zeile(new string('_', breite));
        return liste;
    }

    public static string ZahlartText(Zahlart z) => z switch
    {
        Zahlart.Bar => "Bar",
        Zahlart.ECKarte => "EC-Karte",
        Zahlart.Kreditkarte => "Kreditkarte",
        Zahlart.Unbar => "Unbar",
        Zahlart.ElZahlungsdienstleister => "Online-Zahlung",
        Zahlart.GuthabenKarte => "Guthabenkarte",
        _ => z.ToString()
    };

    /// <summary>
    /// Ordnet einen linken und einen rechten Text auf einer Druckzeile an. Der
    /// linke Text wird an Leerzeichen umbrochen, der rechte Text steht
    /// rechtsbündig in der letzten Zeile.
    /// </summary>
    public static IReadOnlyList<string> LinksRechtsZeilen(string links, string rechts, int breite)
    {
        // The space left of the right text, keeping one separating space and at least 1: width 42
        // with a 7-character right text gives 34.
        var erste = Math.Max(1, breite - rechts.Length - 1);
        // Short left text fits on a single line, with at least one space before the right text.
        if (links.Length <= erste)
            return [links + new string(' ', Math.Max(1, breite - links.Length - rechts.Length)) + rechts];
        var zeilen = new List<string>();
        var aktuell = "";
        // Words are packed greedily up to the full width; a word longer than the width is split
        // into chunks first.
        foreach (var wort in links.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var stuecke = wort.Length <= breite
                ? [wort]
                : Teilen(wort, breite).ToList();
            foreach (var stueck in stuecke)
            {
                if (aktuell.Length == 0) aktuell = stueck;
                else if (aktuell.Length + 1 + stueck.Length <= breite) aktuell += " " + stueck;
                else { zeilen.Add(aktuell); aktuell = stueck; }
            }
        }
        // The right text joins the last line only if that line fits in erste; otherwise it gets
        // its own right-aligned line.
        if (aktuell.Length <= erste)
            zeilen.Add(aktuell + new string(' ', Math.Max(1, breite - aktuell.Length - rechts.Length)) + rechts);
        else
        {
            zeilen.Add(aktuell);
            zeilen.Add(new string(' ', Math.Max(0, breite - rechts.Length)) + rechts);
        }
        return zeilen;
    }

    private static IEnumerable<string> Teilen(string s, int laenge)
    {
        // Yields fixed-size chunks with a shorter remainder, e.g. 100 characters at width 42 give
        // 42, 42 and 16; an empty string yields nothing.
        for (var i = 0; i < s.Length; i += laenge) yield return s.Substring(i, Math.Min(laenge, s.Length - i));
    }
}
