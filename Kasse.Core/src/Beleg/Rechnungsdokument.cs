/*
 * Produces the documents for an open item: a plain-text invoice, a plain-text reminder, a list of
 * master data still missing, and an XRechnung invoice in UBL XML. The text invoice and the XML
 * both take their lines from Zeilen. Zeilen keeps the visible positions, drops the business cases
 * listed in OhneSteuer, and derives each line's net amount from its gross amount. The text invoice
 * totals gross per rate and extracts the tax from that gross. The XML totals net per category and
 * rate and calculates the tax on that net, so any difference from op.BetragCent is reported as a
 * rounding amount.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Beleg;

/// <summary>Rechnung und Mahnung für offene Posten.</summary>
public static class Rechnungsdokument
{
    /// <summary>
    /// One invoice line; amounts are in cents and SatzBasispunkte is the rate in basis points, so
    /// 1900 means 19 %. NettoCent is always BruttoCent minus the tax that SteuerAusBrutto extracts
    /// from it.
    /// </summary>
    public sealed record Zeile(string Text, decimal Menge, string Einheit, long BruttoCent,
                        long NettoCent, int SatzBasispunkte, string Kennzeichen, Steuerkategorie Kategorie);

    /// <summary>Aus den sichtbaren Positionen des Vorgangs, ohne Geschäftsvorfälle ohne Steuer; Rabatte mit Menge 1.</summary>
    public static IReadOnlyList<Zeile> Zeilen(Vorgang v)
        => [..Kassiervorgang.SichtbarePositionen(v)
            .Where(p => !Kassiervorgang.OhneSteuer.Contains(p.GvTyp))
            .Select(p => new Zeile(
                p.Text + (p.Zusatztext is null ? "" : " – " + p.Zusatztext),
                p.GvTyp == GvTyp.Rabatt ? 1m : p.Menge,
                p.Einheit, p.BruttoCent, p.BruttoCent - Steuerberechnung.SteuerAusBrutto(p.BruttoCent, p.SatzBasispunkte),
                p.SatzBasispunkte, p.SteuerKennzeichen, p.Steuerkategorie))];

    /// <summary>
    /// Writes a fixed-width text invoice in this order: sender line, customer address, header data,
    /// line table, net and tax per rate, totals, payment terms, and a footer with tax and contact
    /// data.
    /// </summary>
    public static string Text(Vorgang v, OffenerPosten op, Kunde k, BelegEinstellungen e, TimeZoneInfo zone)
    {
        var f = e.Firma;
        var sb = new StringBuilder();
        // The invoice date and the service date are both this one local date. For example, 23:30
        // UTC in a UTC+1 zone prints as the following day.
        var datum = TimeZoneInfo.ConvertTime(op.DatumUtc, zone);
        sb.AppendLine($"{f.Name} · {f.Strasse} · {f.PlzOrt}");
        sb.AppendLine();
        foreach (var zeile in k.Anschrift()) sb.AppendLine(zeile);
        sb.AppendLine();
        sb.AppendLine($"RECHNUNG {op.RechnungsNr}");
        sb.AppendLine($"Rechnungsdatum: {datum:dd.MM.yyyy}    Leistungsdatum: {datum:dd.MM.yyyy}    Kundennummer: {k.Nummer}");
        sb.AppendLine($"Kassenbeleg Nr. {v.BonNr}");
        if (!string.IsNullOrWhiteSpace(k.UstId)) sb.AppendLine($"USt-IdNr. des Kunden: {k.UstId}");
        sb.AppendLine();
        // The column widths 8 + 2 + 44 + 1 + 5 + 1 + 12 add up to the 75 dashes of the ruler
        // lines.
        sb.AppendLine($"{"Menge",8}  {"Bezeichnung",-44} {"USt",5} {"Betrag",12}");
        sb.AppendLine(new string('-', 75));
        // The lines are computed once and used for both the table and the per-rate summary.
        var zeilen = Zeilen(v);
        foreach (var z in zeilen)
            sb.AppendLine($"{z.Menge.ToString("0.###", CultureInfo.GetCultureInfo("de-DE")),8}  {Kuerzen(z.Text, 44),-44} {(decimal)z.SatzBasispunkte / 100,4:0.#}% {Betrag.AlsAnzeige(z.BruttoCent),12}");
        sb.AppendLine(new string('-', 75));
        // Groups by rate only, highest rate first. Tax is extracted once from each group's summed
        // gross, so the printed net can differ by a cent from the sum of the line nets. The
        // percentage uses the invariant culture, so 750 prints as "7.5".
        foreach (var g in zeilen.GroupBy(z => z.SatzBasispunkte).OrderByDescending(g => g.Key))
        {
            var brutto = g.Sum(z => z.BruttoCent);
            var steuer = Steuerberechnung.SteuerAusBrutto(brutto, g.Key);
            sb.AppendLine($"{("Netto " + ((decimal)g.Key / 100).ToString("0.#", Inv) + " %"),-50}{Betrag.AlsAnzeige(brutto - steuer),25}");
            sb.AppendLine($"{("Umsatzsteuer " + ((decimal)g.Key / 100).ToString("0.#", Inv) + " %"),-50}{Betrag.AlsAnzeige(steuer),25}");
        }
        // The total printed is op.BetragCent itself, not a sum of the lines above.
        sb.AppendLine($"{"Rechnungsbetrag EUR",-50}{Betrag.AlsAnzeige(op.BetragCent),25}");
        // A payment is printed only when it is positive; the remaining open amount is not printed
        // on the invoice.
        if (op.BezahltCent > 0)
            sb.AppendLine($"{"bereits bezahlt",-50}{Betrag.AlsAnzeige(op.BezahltCent),25}");
        sb.AppendLine();
        sb.AppendLine($"Zahlbar bis {op.Faellig:dd.MM.yyyy} ohne Abzug.");
        sb.AppendLine(e.Rechnung.Hinweis);
        // The bank line depends only on the IBAN; Bank and BIC are printed even when they are
        // empty.
        if (!string.IsNullOrWhiteSpace(e.Rechnung.Iban))
            sb.AppendLine($"Bank: {e.Rechnung.Bank}  IBAN: {e.Rechnung.Iban}  BIC: {e.Rechnung.Bic}");
        sb.AppendLine();
        // Only filled footer items are joined with " · "; if none are filled, an empty line is
        // written.
        var zusatz = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.Steuernummer)) zusatz.Add("Steuernummer " + f.Steuernummer);
        if (!string.IsNullOrWhiteSpace(f.UstId)) zusatz.Add("USt-IdNr. " + f.UstId);
        if (!string.IsNullOrWhiteSpace(e.Rechnung.Telefon)) zusatz.Add("Tel. " + e.Rechnung.Telefon);
        if (!string.IsNullOrWhiteSpace(e.Rechnung.Email)) zusatz.Add(e.Rechnung.Email);
        sb.AppendLine(string.Join(" · ", zusatz));
        return sb.ToString();
    }


    /// <summary>
    /// Only 1 and 2 have their own headings; every other value, including 0 and negative values,
    /// gives "2. MAHNUNG".
    /// </summary>
    public static string MahnstufeText(int stufe) => stufe switch { 1 => "ZAHLUNGSERINNERUNG", 2 => "1. MAHNUNG", _ => "2. MAHNUNG" };

    /// <summary>
    /// Writes a reminder that has no line items, only the item's totals. The current date comes
    /// from the caller and is used both for the heading and for the new deadline.
    /// </summary>
    public static string Mahnung(OffenerPosten op, Kunde k, BelegEinstellungen e, TimeZoneInfo zone, int stufe, DateOnly heute)
    {
        var f = e.Firma;
        var sb = new StringBuilder();
        sb.AppendLine($"{f.Name} · {f.Strasse} · {f.PlzOrt}").AppendLine();
        foreach (var zeile in k.Anschrift()) sb.AppendLine(zeile);
        sb.AppendLine().AppendLine($"{MahnstufeText(stufe)}                                   {heute:dd.MM.yyyy}").AppendLine();
        // Level 1 gets the polite wording; every other level gets the firmer text.
        sb.AppendLine(stufe == 1
            ? "sicher ist es Ihrer Aufmerksamkeit entgangen: Die folgende Rechnung ist noch nicht bezahlt."
            : "trotz unserer Erinnerung ist die folgende Rechnung weiterhin offen. Bitte überweisen Sie den Betrag umgehend.");
        sb.AppendLine();
        sb.AppendLine($"Rechnung {op.RechnungsNr} vom {TimeZoneInfo.ConvertTime(op.DatumUtc, zone):dd.MM.yyyy}, fällig am {op.Faellig:dd.MM.yyyy}");
        sb.AppendLine($"{"Rechnungsbetrag",-50}{Betrag.AlsAnzeige(op.BetragCent),25}");
        if (op.BezahltCent > 0) sb.AppendLine($"{"bereits bezahlt",-50}{Betrag.AlsAnzeige(op.BezahltCent),25}");
        // OffenCent is read from the open item as is and is not computed here from BetragCent and
        // BezahltCent.
        sb.AppendLine($"{"Offener Betrag EUR",-50}{Betrag.AlsAnzeige(op.OffenCent),25}").AppendLine();
        // Only level 3 gets 7 days; all other levels get 10. For example, 01.03. with 10 days
        // gives 11.03.
        sb.AppendLine($"Bitte zahlen Sie bis zum {heute.AddDays(stufe == 3 ? 7 : 10):dd.MM.yyyy} unter Angabe der Rechnungsnummer.");
        if (!string.IsNullOrWhiteSpace(e.Rechnung.Iban)) sb.AppendLine($"Bank: {e.Rechnung.Bank}  IBAN: {e.Rechnung.Iban}  BIC: {e.Rechnung.Bic}");
        sb.AppendLine().AppendLine("Sollten Sie inzwischen bezahlt haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.");
        // Falls back to the firm name only when Ansprechpartner is null; an empty string is
        // printed as an empty line.
        sb.AppendLine().AppendLine("Mit freundlichen Grüßen").AppendLine(e.Rechnung.Ansprechpartner ?? f.Name);
        return sb.ToString();
    }

    /// <summary>
    /// Keeps n − 1 characters and appends an ellipsis, so the result is exactly n long. For
    /// example, a 50-character text becomes 43 characters plus "…".
    /// </summary>
    private static string Kuerzen(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";
    /// <summary>
    /// Keeps numbers and dates in the XML and the summary labels independent of the current
    /// culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Was vor dem Versand an den Stammdaten noch fehlt. Leer = kann raus.</summary>
    public static IReadOnlyList<string> FehlendeAngaben(OffenerPosten op, Kunde k, BelegEinstellungen e)
    {
        // Each check adds at most one message. The firm needs at least one of its VAT ID or tax
        // number, while the seller contact needs all three fields filled.
        var fehlt = new List<string>();
        if (string.IsNullOrWhiteSpace(e.Firma.UstId) && string.IsNullOrWhiteSpace(e.Firma.Steuernummer))
            fehlt.Add("Steuernummer oder USt-IdNr. der Firma");
        if (string.IsNullOrWhiteSpace(e.Rechnung.Iban))
            fehlt.Add("IBAN (Einstellungen → Rechnung)");
        if (string.IsNullOrWhiteSpace(e.Rechnung.Ansprechpartner) || string.IsNullOrWhiteSpace(e.Rechnung.Telefon) ||
            string.IsNullOrWhiteSpace(e.Rechnung.Email))
            fehlt.Add("Ansprechpartner, Telefon und E-Mail des Verkäufers (Einstellungen → Rechnung)");
        if (string.IsNullOrWhiteSpace(k.Strasse) || string.IsNullOrWhiteSpace(k.Plz) || string.IsNullOrWhiteSpace(k.Ort))
            fehlt.Add("vollständige Anschrift des Kunden");
        return fehlt;
    }

    /// <summary>
    /// XRechnung 3.0 als UBL Invoice. Einzelpreise und Zwischensummen sind netto; die Steuer wird je
    /// Steuergruppe aus der Nettosumme berechnet, die Differenz zum Rechnungsbetrag geht in die Rundung.
    /// </summary>
    public static string XRechnung(Vorgang v, OffenerPosten op, Kunde k, BelegEinstellungen e, TimeZoneInfo zone)
    {
        var f = e.Firma;
        // The issue date and delivery date are the calendar date in the given zone, taken from the
        // converted local time.
        var datum = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(op.DatumUtc, zone).DateTime);
        var zeilen = Zeilen(v);
        // Grouping by category as well as rate keeps tax-exempt 0 % lines apart from other 0 %
        // lines, which matches the separate codes from KategorieCode.
        var gruppen = zeilen.GroupBy(z => (z.Kategorie, z.SatzBasispunkte)).Select(g =>
        {
            var netto = g.Sum(z => z.NettoCent);
            // Tax is net × basis points / 10000, rounded half away from zero. For example, 1005
            // cents at 1900 gives 190.95, which becomes 191 cents.
            var steuer = (long)Math.Round((decimal)netto * g.Key.SatzBasispunkte / 10000, MidpointRounding.AwayFromZero);
            return (g.Key.Kategorie, g.Key.SatzBasispunkte, netto, steuer);
        }).ToList();
        var summeNetto = gruppen.Sum(g => g.netto);
        var summeSteuer = gruppen.Sum(g => g.steuer);
        // Splits at the first space. "12345 Berlin" gives postal code "12345" and city "Berlin". A
        // text whose first part is not all digits, such as "Berlin", gives an empty postal code
        // and the whole text as the city.
        var plzOrt = f.PlzOrt.Trim().Split(' ', 2);
        var pzVerkaeufer = plzOrt.Length == 2 && plzOrt[0].All(char.IsDigit) ? plzOrt : ["", f.PlzOrt.Trim()];
        // Optional parts built as null are skipped by XElement. A VAT ID and a tax number each get
        // their own PartyTaxScheme, with "VAT" and "FC" respectively. Contact is always written,
        // with empty strings where values are null.
        var verkaeufer = new XElement(Cac + "AccountingSupplierParty",
            new XElement(Cac + "Party",
                string.IsNullOrWhiteSpace(e.Rechnung.Email) ? null : new XElement(Cbc + "EndpointID", new XAttribute("schemeID", "EM"), e.Rechnung.Email),
                new XElement(Cac + "PartyName", new XElement(Cbc + "Name", f.Name)),
                Postanschrift(f.Strasse, pzVerkaeufer[0], pzVerkaeufer[1]),
                string.IsNullOrWhiteSpace(f.UstId) ? null : new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", f.UstId), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                string.IsNullOrWhiteSpace(f.Steuernummer) ? null : new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", f.Steuernummer), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "FC"))),
                new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", f.Name)),
                new XElement(Cac + "Contact",
                    new XElement(Cbc + "Name", e.Rechnung.Ansprechpartner ?? ""),
                    new XElement(Cbc + "Telephone", e.Rechnung.Telefon ?? ""),
                    new XElement(Cbc + "ElectronicMail", e.Rechnung.Email ?? ""))));
        // The company name is preferred over the personal name and is used for both the trading
        // name and the registration name.
        var name = string.IsNullOrWhiteSpace(k.Firma) ? k.Name : k.Firma;
        var kaeufer = new XElement(Cac + "AccountingCustomerParty",
            new XElement(Cac + "Party",
                string.IsNullOrWhiteSpace(k.Email) ? null : new XElement(Cbc + "EndpointID", new XAttribute("schemeID", "EM"), k.Email),
                new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", k.Nummer)),
                new XElement(Cac + "PartyName", new XElement(Cbc + "Name", name)),
                Postanschrift(k.Strasse, k.Plz, k.Ort),
                string.IsNullOrWhiteSpace(k.UstId) ? null : new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", k.UstId), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", name))));
        // Whatever op.BetragCent differs from the computed net plus tax is reported here. For
        // example, an amount of 1000 against 999 computed gives 1 cent, written as "0.01".
        var rundungCent = op.BetragCent - (summeNetto + summeSteuer);
        // PayableAmount is op.BetragCent minus BezahltCent. PrepaidAmount and
        // PayableRoundingAmount appear only when they are non-zero, and spaces are removed from
        // the IBAN.
        var xml = new XElement(Ubl + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XElement(Cbc + "CustomizationID", "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"),
            new XElement(Cbc + "ProfileID", "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0"),
            new XElement(Cbc + "ID", op.RechnungsNr),
            new XElement(Cbc + "IssueDate", datum.ToString("yyyy-MM-dd", Inv)),
            new XElement(Cbc + "DueDate", op.Faellig.ToString("yyyy-MM-dd", Inv)),
            new XElement(Cbc + "InvoiceTypeCode", "380"),
            new XElement(Cbc + "Note", $"Kassenbeleg Nr. {v.BonNr}"),
            new XElement(Cbc + "DocumentCurrencyCode", "EUR"),
            new XElement(Cbc + "BuyerReference", string.IsNullOrWhiteSpace(k.Kaeuferreferenz) ? k.Nummer : k.Kaeuferreferenz),
            verkaeufer, kaeufer,
            new XElement(Cac + "Delivery", new XElement(Cbc + "ActualDeliveryDate", datum.ToString("yyyy-MM-dd", Inv))),
            new XElement(Cac + "PaymentMeans",
                new XElement(Cbc + "PaymentMeansCode", "58"),
                new XElement(Cbc + "PaymentID", op.RechnungsNr),
                new XElement(Cac + "PayeeFinancialAccount",
                    new XElement(Cbc + "ID", (e.Rechnung.Iban ?? "").Replace(" ", "")),
                    new XElement(Cbc + "Name", f.Name),
                    string.IsNullOrWhiteSpace(e.Rechnung.Bic) ? null : new XElement(Cac + "FinancialInstitutionBranch", new XElement(Cbc + "ID", e.Rechnung.Bic)))),
            new XElement(Cac + "PaymentTerms", new XElement(Cbc + "Note", $"Zahlbar bis {op.Faellig:dd.MM.yyyy} ohne Abzug.")),
            new XElement(Cac + "TaxTotal",
                BetragElement("TaxAmount", summeSteuer),
                gruppen.Select(g => new XElement(Cac + "TaxSubtotal",
                    BetragElement("TaxableAmount", g.netto), BetragElement("TaxAmount", g.steuer),
                    new XElement(Cac + "TaxCategory", new XElement(Cbc + "ID", KategorieCode(g.Kategorie, g.SatzBasispunkte)),
                        new XElement(Cbc + "Percent", ((decimal)g.SatzBasispunkte / 100).ToString("0.##", Inv)),
                        KategorieCode(g.Kategorie, g.SatzBasispunkte) == "E" ? new XElement(Cbc + "TaxExemptionReason", "Steuerfrei") : null,
                        new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")))))),
            new XElement(Cac + "LegalMonetaryTotal",
                BetragElement("LineExtensionAmount", summeNetto), BetragElement("TaxExclusiveAmount", summeNetto),
                BetragElement("TaxInclusiveAmount", summeNetto + summeSteuer),
                op.BezahltCent > 0 ? BetragElement("PrepaidAmount", op.BezahltCent) : null,
                rundungCent != 0 ? BetragElement("PayableRoundingAmount", rundungCent) : null,
                BetragElement("PayableAmount", op.BetragCent - op.BezahltCent)),
            zeilen.Select((z, i) =>
            {
                // Die Menge trägt das Vorzeichen des Nettobetrags, der Preis je Einheit ist stets positiv.
                var menge = z.NettoCent < 0 ? -Math.Abs(z.Menge) : Math.Abs(z.Menge);
                // The unit price is in euros and is the absolute net per unit. For example, a
                // discount of −500 cents with quantity 1 becomes quantity −1 at price 5, and 1000
                // cents over 3 units gives "3.3333". A quantity of 0 gives price 0 instead of
                // dividing by zero.
                var preis = menge == 0 ? 0 : Math.Abs(z.NettoCent / 100m / menge);
                return new XElement(Cac + "InvoiceLine",
                    new XElement(Cbc + "ID", (i + 1).ToString(Inv)),
                    new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", Einheit(z.Einheit)), menge.ToString("0.###", Inv)),
                    BetragElement("LineExtensionAmount", z.NettoCent),
                    new XElement(Cac + "Item",
                        new XElement(Cbc + "Name", z.Text),
                        new XElement(Cac + "ClassifiedTaxCategory",
                            new XElement(Cbc + "ID", KategorieCode(z.Kategorie, z.SatzBasispunkte)),
                            new XElement(Cbc + "Percent", ((decimal)z.SatzBasispunkte / 100).ToString("0.##", Inv)),
                            new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")))),
                    new XElement(Cac + "Price", new XElement(Cbc + "PriceAmount", new XAttribute("currencyID", "EUR"), preis.ToString("0.####", Inv))));
            }));
        // The declaration text is written first, followed by a line break and the indented root
        // element.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), xml).Declaration + Environment.NewLine + xml;
    }

    /// <summary>
    /// The root lives in the Invoice namespace; aggregates use the cac prefix and basic values the
    /// cbc prefix, both declared on the root.
    /// </summary>
    private static readonly XNamespace Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Converts cents to euros with two decimals and a dot, so −1234 gives "-12.34".
    /// </summary>
    internal static string BetragText(long cent)
        => ((decimal)cent / 100).ToString("0.00", Inv);

    /// <summary>
    /// Every amount element carries currencyID "EUR", including tax amounts and rounding amounts.
    /// </summary>
    internal static XElement BetragElement(string name, long cent)
        => new(Cbc + name, new XAttribute("currencyID", "EUR"), BetragText(cent));

    /// <summary>
    /// A rate above 0 gives "S"; at 0, tax-exempt items give "E" and all others "Z". Header groups
    /// and line items both use it, so their codes match.
    /// </summary>
    internal static string KategorieCode(Steuerkategorie kat, int bp)
        => bp != 0 ? "S" : kat == Steuerkategorie.Steuerfrei ? "E" : "Z";

    /// <summary>
    /// Null parts become empty elements, so the address always has all four children; the country
    /// is always "DE".
    /// </summary>
    internal static XElement Postanschrift(string strasse, string plz, string ort)
        => new(Cac + "PostalAddress",
            new XElement(Cbc + "StreetName", strasse ?? ""), new XElement(Cbc + "CityName", ort ?? ""),
            new XElement(Cbc + "PostalZone", plz ?? ""), new XElement(Cac + "Country", new XElement(Cbc + "IdentificationCode", "DE")));

    /// <summary>
    /// The unit is lower-cased before matching, so "KG" and "kg" both map to "KGM"; any unit not
    /// listed maps to "H87".
    /// </summary>
    private static string Einheit(string e) => e.ToLowerInvariant() switch
    {
        "kg" => "KGM", "g" => "GRM", "l" => "LTR", "ml" => "MLT", "m" => "MTR", "h" => "HUR", _ => "H87"
    };
}
