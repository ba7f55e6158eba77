/*
 * Turns the text stored on a keypad key into a typed command. Deuten sorts it into one of these:
 * macro, page jump, article search, layer step, known function or unknown. Sprung builds the
 * page-jump text that Deuten reads back as a page command. The keyword lists Bekannt and Spaeter
 * decide whether a plain word, or a word with a colon and a value, counts as a function. Matching
 * uses an invariant upper-case copy of the trimmed input, while search terms, macro steps and
 * colon values are cut from the trimmed input so they keep their original case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// One interpreted key command. Art is the category and Wort the keyword: upper case, with the
/// colon kept for value commands and "=" dropped for search prefixes. Seite is the target page of a
/// jump, Wert the text after "=" or ":", and Liste the macro steps.
/// </summary>
public sealed record TastenBefehl(BefehlArt Art, string Wort, int Seite = 0,
    string Wert = "", IReadOnlyList<string>? Liste = null)
{
    /// <summary>Die umfangreiche Liste der gültigen Tastenbefehle mit Kurztext (Kap. 4)</summary>
    public static readonly (string Wort, string Beschreibung)[] Bekannt =
    [
        ("STORNO", "Markierte bzw. letzte Zeile entfernen"),
        ("STORNOALLES", "Ganzen Bon abbrechen"),
        ("MENGE+1", "Menge der markierten bzw. letzten Zeile um 1 erhöhen"),
        ("SONDERARTIKEL", "Sonderartikel (freier Text und Preis)"),
        ("RUECKGABE", "Nächste Buchung als Rückgabe"),
        ("SUCHE", "Cursor in das Suchfeld setzen"),
        ("BONKOPIE", "Letzten Bon anzeigen und nachdrucken"),
        ("OEFFNESCHUBLADE", "Kassenschublade öffnen"),
        ("KASSIERERWECHSEL", "Kassierer an- und abmelden"),
        ("KASSENSTURZ", "Bargeld zählen (Zählhilfe)"),
        ("EINNAHME", "Kassen-Einzahlung / Auszahlung"),
        ("AUSGABE", "Kassen-Einzahlung / Auszahlung"),
        ("ABRECHNUNG", "Menü Kassen-Abrechnung"),
        ("RABATT_POS", "Rabatt auf die markierte bzw. letzte Zeile (Abfrage)"),
        ("RABATT_GES", "Rabatt auf den ganzen Bon (Abfrage)"),
        ("RABATT_POS:", "Fester Rabatt in % auf die Zeile, z. B. RABATT_POS:10"),
        ("RABATT_GES:", "Fester Rabatt in % auf den Bon, z. B. RABATT_GES:5"),
        ("RABEUR:", "Fester Euro-Rabatt auf die Zeile, z. B. RABEUR:2.50"),
        ("ZUSATZTEXT", "Zusatztext zur Zeile eingeben"),
        ("ZUSATZTEXT:", "Fester Zusatztext, z. B. ZUSATZTEXT:Geschenk"),
        ("BONPARKEN", "Aktuellen Bon parken"),
        ("PARKBONZURUECK", "Geparkten Bon zurückholen"),
        ("RUECKGABEBON", "Rückgabe über die Bonnummer"),
        ("EBON", "E-Bon: QR-Code für den letzten Bon zeigen (Beleg aufs Handy)"),
        ("GUTSCHEINAUSG", "Wertgutschein verkaufen"),
        ("GUTSCHEINEINL", "Wertgutschein einlösen"),
        ("KUNDE", "Kunde wählen"),
        ("KDINFO", "Kunden-Info anzeigen"),
        ("RECHNUNG", "Bezahlen per Rechnung (Kunde nötig)"),
        ("ÜBERWEISUNG", "Wie RECHNUNG"),
        ("FORDERUNGSAUFL", "Offene Rechnung an der Kasse bezahlen"),
        ("PREISLISTE", "Zwischen Preisliste 1 und 2 umschalten"),
        ("SETPREISVK2", "Zeile auf VK-Preis 2 setzen"),
        ("USTFREI", "Umsatzsteuerfreien Verkauf ein-/ausschalten (netto, z. B. Ausfuhr)"),
        ("LEERGUTKISTEN", "Getränkemarkt: Leergut nach Sorten zählen (Kästen, Flaschen)"),
        ("PFANDRUECK", "Leergut ohne Artikel (Betrag eingeben oder Leergutbon scannen)"),
        ("RABATTCOUPON", "Rabattcoupon einlösen"),
        ("FREMDGUTSCHEIN", "Gutschein eines Partners als Zahlung"),
        ("ABBUCHUNG", "Bezahlen per SEPA-Lastschrift (Kunde mit Mandat nötig)"),
        ("CASHBACK", "Kartenzahlung mit Bargeldauszahlung"),
        ("WARENGUTSCHEIN", "Warengutschein für einen Artikel verkaufen"),
        ("WARENGUTSCHEINEINL", "Warengutschein einlösen (bucht den Artikel)"),
        ("AUFTRAG", "Kundenbestellung: Bon als Auftrag ablegen bzw. Auftrag abholen/anzahlen"),
        ("BONUS", "Bonuspunkte des Kunden einlösen"),
        ("WERTKARTE", "Wertkarte ausgeben oder aufladen (Bezahlen mit GUTSCHEINEINL)"),
        ("KARTE", "Bezahlen mit Karte"),
        ("ZVT", "Bezahlen mit Karte über das Kartenterminal"),
        ("ZVT_ABSCHLUSS", "Kassenschnitt (Tagesabschluss) am Kartenterminal"),
        ("ZVT_BELEGKOPIE", "Letzten Terminalbeleg nochmals drucken"),
        ("BAR", "Bezahlen bar"),
        ("ZEILEHOCH", "Vorherige Zeile markieren"),
        ("ZEILERUNTER", "Nächste Zeile markieren"),
        ("TISCH", "Gastro: Tisch verlassen (zurück zum Tischplan)"),
        ("KUEBON", "Gastro: Küchenbons drucken"),
        ("ZWIBON", "Gastro: Zwischenbon drucken"),
        ("KUEINFO", "Gastro: Kücheninfo zur Zeile"),
        ("GASTZAEHLER", "Gastro: Anzahl der Gäste am Tisch"),
        ("GAST+", "Gastro: nächster Gast"),
        ("GAST-", "Gastro: vorheriger Gast"),
        ("GASTFILTERAUS", "Gastro: alle Zeilen des Tisches zeigen"),
        ("EGASTPOS", "Gastro: markierte Zeile dem gewählten Gast zuordnen"),
        ("EGASTZAHLEN", "Gastro: Zeilen wählen und einzeln abrechnen"),
        ("GASTUMS", "Gastro: Zeilen oder Tisch umsetzen"),
        ("AUSSER_HAUS", "Gastro: markierte Zeile außer Haus"),
        ("ALLESAUSSERHAUS", "Gastro: ganzen Tisch außer Haus (Tisch 0)"),
        ("TISCHUEBERGABE", "Gastro: Tisch an anderen Kellner übergeben"),
        ("POSSPLIT", "Gastro: Zeile aufteilen (4 x Bier → 4 einzelne Zeilen)"),
        ("TRINKGELD", "Gastro: Trinkgeld für das Personal buchen"),
        ("TRINKGELDAG", "Gastro: Trinkgeld für den Betrieb buchen"),
        ("EBENEVOR", "Tastenfeld eine Seite weiter"),
        ("EBENEZURÜCK", "Tastenfeld eine Seite zurück"),
        ("PAD0", "Seite 0: Artikel nach Anfangsbuchstaben A–Z"),
    ];

    /// <summary>Später VCL-abhängig / nicht zwingend (Kap. 4)</summary>
    public static readonly string[] Spaeter =
    [
        "AUSLAGE", "ARTIKELINFO", "BEWBELEG", "DRUCKLIEFSCHEIN", "ETIKETTENDRUCK",
    ];

    /// <summary>Sprungziel zu einer virtuellen Ebene (Art. 25.8.7)</summary>
    public static string Sprung(int seite) => "PAD" + seite.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Deutet einen gespeicherten Tastenbefehl. <c>null</c> bei leerem Feld,
    /// <see cref="BefehlArt.Unbekannt"/> bei noch nicht unterstütztem Befehl.
    /// </summary>
    public static TastenBefehl? Deuten(string? inhalt)
    {
        // Null, empty or whitespace-only content means the key has no command, so the caller gets
        // null rather than an Unbekannt command.
        if (string.IsNullOrWhiteSpace(inhalt)) return null;
        var s = inhalt.Trim();
        var u = s.ToUpperInvariant();
        // A macro keeps everything after "M:" as a list of steps, split at ';', trimmed and with
        // empty parts dropped; e.g. "m: STORNO ; ;BAR" gives ["STORNO", "BAR"]. The steps
        // themselves are not interpreted here.
        if (u.StartsWith("M:", StringComparison.Ordinal))
        {
            var details = s[2..].Split(';',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new TastenBefehl(BefehlArt.Makro, "M:", Liste: details);
        }
        // NumberStyles.None accepts plain digits only, so "pad3" becomes page 3. "PAD-1", "PAD 3"
        // or a page above HoechsteSeite fall through and end as Unbekannt unless they match a
        // listed word.
        if (u.StartsWith("PAD", StringComparison.Ordinal) &&
            int.TryParse(s[3..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int seite) && seite <= TastenfeldParameter.HoechsteSeite)
            return new TastenBefehl(BefehlArt.Seite, "PAD", seite);
        // Wort is the prefix without "=", and Wert is the trimmed rest in its original case; e.g.
        // "artbez= Cola" gives Wort "ARTBEZ" and Wert "Cola".
        foreach (var praefix in new[] { "ARTBEZ=", "ARTNR=", "ARTGRP=" })
            if (u.StartsWith(praefix, StringComparison.Ordinal))
                return new TastenBefehl(BefehlArt.Suche, praefix.TrimEnd('='),
                    Wert: s[praefix.Length..].Trim());
        if (u == "EBENEVOR") return new TastenBefehl(BefehlArt.EbeneVor, u);
        // The ASCII spelling is accepted too and normalised to the umlaut form listed in Bekannt.
        if (u == "EBENEZURÜCK" || u == "EBENEZURUECK")
            return new TastenBefehl(BefehlArt.EbeneZurueck, "EBENEZURÜCK");
        // Befehle mit Wert (… :10) und Umlaut-Kurzform RÜCKGABE
        int doppelpunkt = s.IndexOf(':');
        // A colon at the very start is not taken as a value separator.
        if (doppelpunkt > 0)
        {
            // kopf includes the colon so it can match value entries such as "RABATT_POS:"; e.g.
            // "rabatt_pos: 10" gives Wort "RABATT_POS:" and Wert "10". An unlisted head falls
            // through to the plain-word check with the whole text.
            var kopf = u[..(doppelpunkt + 1)];
            if (Bekannt.Any(b => b.Wort == kopf))
                return new TastenBefehl(BefehlArt.Funktion, kopf, Wert: s[(doppelpunkt + 1)..].Trim());
        }
        // The umlaut spelling is mapped to the listed ASCII keyword, the reverse of the
        // EBENEZURÜCK case above.
        var wort = u == "RÜCKGABE" ? "RUECKGABE" : u;
        // Words in Spaeter are accepted as functions as well, although Bekannt has no description
        // for them.
        if (Bekannt.Any(b => b.Wort == wort) || Spaeter.Contains(wort))
            return new TastenBefehl(BefehlArt.Funktion, wort);
        // An unknown command keeps the trimmed original text rather than the upper-case copy.
        return new TastenBefehl(BefehlArt.Unbekannt, s);
    }
}
