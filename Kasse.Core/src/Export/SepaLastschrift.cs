/*
 * Gathers direct-debit payments from closed receipts into Posten records and turns them into an
 * ISO 20022 direct-debit XML string. Sammeln walks each receipt's payments and looks up the
 * customer through the supplied delegate. Xml takes such a non-empty list, plus settings, a due
 * date and a timestamp. It checks its preconditions, writes one group header and a single payment
 * block with one transaction per item, and serializes the result. Cent, Kuerzen and Element handle
 * amount formatting, truncation and namespacing.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Export;

/// <summary>
/// SEPA-Lastschriften für Kundenkonto.
///
/// Für jede Zahlung „SEPA-Lastschrift …" auf einem abgeschlossenen Bon entsteht
/// ein Posten mit dem Betrag; der Einzug durch die Bank passiert AUSSERHALB der Kasse.
///
/// Dieses Modul fasst die Lastschriften zu einer
/// pain.008-Datei (pain.008.001.02) zusammen — damit man sie im
/// Online-Banking ohne viel Handarbeit hochladen kann.
/// </summary>
public static class SepaLastschrift
{
    /// <summary>
    /// All elements are built through Element in this namespace, so every node in the document carries
    /// the pain.008.001.02 namespace and nothing lands unqualified.
    /// </summary>
    private static readonly XNamespace N =
        "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

    /// <summary>Einzelner Posten für die Datei — Betrag in Cent.</summary>
    public sealed record Posten(
        string Name, string Iban, string Mandat, DateOnly MandatDatum,
        long BetragCent, string Verwendungszweck, string EndToEndId);

    /// <summary>
    /// Sucht alle abgeschlossenen Bons (ohne Training), auf denen eine Zahlung
    /// „SEPA-Lastschrift …" steht.
    /// </summary>
    public static IReadOnlyList<Posten> Sammeln(
        IEnumerable<Vorgang> bons, Func<string, Kunde?> kunde)
    {
        var ergebnis = new List<Posten>();
        // Only closed receipts outside training mode are read; receipts with any other status are
        // skipped without notice.
        foreach (var b in bons.Where(b => b.Status == VorgangStatus.Abgeschlossen && !b.Training))
        {
            // The label match is ordinal, so it is case-sensitive. A null label compares as null,
            // which fails the == true test. Each matching payment becomes its own item, so one
            // receipt can yield several items.
            foreach (var z in b.Zahlungen.Where(z =>
                         z.Bezeichnung?.StartsWith("SEPA-Lastschrift",
                             StringComparison.Ordinal) == true))
            {
                // A receipt with no customer number, or a number the lookup does not resolve,
                // leaves k null. The next check then throws, and one such receipt aborts the whole
                // collection.
                var k = b.KundeNr is { } nr ? kunde(nr) : null;
                if (k?.Iban is null || k.Mandatsreferenz is null)
                    throw new InvalidOperationException(
                        $"Bon {b.BonNr}: Kunde ohne IBAN oder Mandat.");
                // The company name wins over the person's name. Without a stored mandate date, the
                // receipt's UTC opening date is used instead. The remittance text carries the
                // receipt number and the closing date as dd.MM.yyyy.
                ergebnis.Add(new Posten(
                    Name: k.Firma ?? k.Name,
                    Iban: k.Iban,
                    Mandat: k.Mandatsreferenz,
                    MandatDatum: k.MandatDatum ?? DateOnly.FromDateTime(
                        b.EroeffnetUtc.UtcDateTime),
                    BetragCent: z.BetragCent,
                    Verwendungszweck: $"Kassenbon {b.BonNr} " +
                        $"vom {b.AbgeschlossenUtc:dd.MM.yyyy}",
                    EndToEndId: $"BON{b.BonNr}"));
            }
        }
        return ergebnis;
    }

    /// <summary>Baut aus den Postenpositionen die pain.008-XML-Datei.</summary>
    public static string Xml(IReadOnlyList<Posten> posten,
        BelegEinstellungen e, DateOnly faellig, DateTimeOffset jetzt)
    {
        // An empty list is rejected here, so the header counts and sums below are never zero.
        if (posten.Count == 0)
            throw new InvalidOperationException(
                "Keine Lastschriften im Zeitraum.");
        // The creditor IBAN and creditor id are mandatory. A missing BIC is not an error, because
        // it is replaced further down.
        if (string.IsNullOrWhiteSpace(e.Rechnung.Iban)
            || string.IsNullOrWhiteSpace(e.Rechnung.GlaeubigerId))
            throw new InvalidOperationException(
                "Für Lastschriften fehlen IBAN oder Gläubiger-ID " +
                "(Einstellungen → Rechnung).");

        // This one total feeds both CtrlSum elements. For example, items of 1250 and 399 cents
        // give 1649, written as "16.49".
        var summeCent = posten.Sum(p => p.BetragCent);
        // Msg-ID frei wählbar, aber Pflicht.
        var msgId = "KSV" + jetzt.ToString("yyyyMMddHHmmss",
            CultureInfo.InvariantCulture);

        // Ohne BIC wird der Platzhalter "NOTPROVIDED" eingesetzt.
        var bic = string.IsNullOrWhiteSpace(e.Rechnung.Bic)
            ? Element("Othr", Element("Id", "NOTPROVIDED"))
            : Element("BIC", e.Rechnung.Bic);

        // The structure has a single payment block with service level SEPA, local instrument CORE
        // and sequence type RCUR. The debtor agent is always NOTPROVIDED. Spaces are stripped from
        // IBANs. Names are cut to 70 characters, ids to 35 and remittance text to 140.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            Element("Document",
                Element("CstmrDrctDbtInitn",
                    Element("GrpHdr",
                        Element("MsgId", msgId),
                        Element("CreDtTm", jetzt.ToString("yyyy-MM-ddTHH:mm:ss",
                            CultureInfo.InvariantCulture)),
                        Element("NbOfTxs", posten.Count),
                        Element("CtrlSum", Cent(summeCent)),
                        Element("InitgPty", Element("Nm", Kuerzen(e.Firma.Name, 70)))),
                    Element("PmtInf",
                        Element("PmtInfId", msgId + "-1"),
                        Element("PmtMtd", "DD"),
                        Element("NbOfTxs", posten.Count),
                        Element("CtrlSum", Cent(summeCent)),
                        Element("PmtTpInf",
                            Element("SvcLvl", Element("Cd", "SEPA")),
                            Element("LclInstrm", Element("Cd", "CORE")),
                            Element("SeqTp", "RCUR")),
                        Element("ReqdColltnDt", faellig.ToString("yyyy-MM-dd",
                            CultureInfo.InvariantCulture)),
                        Element("Cdtr", Element("Nm", Kuerzen(e.Firma.Name, 70))),
                        Element("CdtrAcct", Element("Id",
                            Element("IBAN", e.Rechnung.Iban.Replace(" ", "")))),
                        Element("CdtrAgt", Element("FinInstnId", bic)),
                        Element("ChrgBr", "SLEV"),
                        Element("CdtrSchmeId", Element("Id", Element("PrvtId",
                            Element("Othr",
                                Element("Id", e.Rechnung.GlaeubigerId),
                                Element("SchmeNm", Element("Prtry", "SEPA")))))),
                        posten.Select(p =>
                            Element("DrctDbtTxInf",
                                Element("PmtId",
                                    Element("EndToEndId", Kuerzen(p.EndToEndId, 35))),
                                new XElement(N + "InstdAmt",
                                    new XAttribute("Ccy", "EUR"),
                                    Cent(p.BetragCent)),
                                Element("DrctDbtTx",
                                    Element("MndtRltdInf",
                                        Element("MndtId", Kuerzen(p.Mandat, 35)),
                                        Element("DtOfSgntr",
                                            p.MandatDatum.ToString("yyyy-MM-dd",
                                                CultureInfo.InvariantCulture)))),
                                Element("DbtrAgt", Element("FinInstnId",
                                    Element("Othr", Element("Id", "NOTPROVIDED")))),
                                Element("Dbtr", Element("Nm", Kuerzen(p.Name, 70))),
                                Element("DbtrAcct", Element("Id",
                                    Element("IBAN", p.Iban.Replace(" ", "")))),
                                Element("RmtInf", Element("Ustrd",
                                    Kuerzen(p.Verwendungszweck, 140)))))))));

        // Saving through Utf8Writer makes the declaration name UTF-8. A plain StringWriter would
        // report UTF-16.
        using var w = new Utf8Writer();
        doc.Save(w);
        return w.ToString();
    }

    /// <summary>
    /// Dividing as a decimal keeps cents exact, and the invariant culture forces a dot separator.
    /// For example, 1649 becomes "16.49" and 5 becomes "0.05".
    /// </summary>
    internal static string Cent(long c) =>
        ((decimal)c / 100m).ToString("0.00",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts by UTF-16 code units: ("abcdef", 3) gives "abc", and shorter strings come back
    /// unchanged. A null string throws.
    /// </summary>
    internal static string Kuerzen(string s, int n) =>
        s.Length > n ? s[..n] : s;

    /// <summary>
    /// Every node gets the namespace N. Because the content is params object[], it can hold text,
    /// numbers, attributes, child elements or sequences such as the posten projection, which
    /// XElement expands into children.
    /// </summary>
    internal static XElement Element(string name, params object[] inhalt) =>
        new(N + name, inhalt);

    /// <summary>StringWriter, der UTF-8 ohne BOM meldet — damit die XML-Deklaration UTF-8 nennt.</summary>
    private sealed class Utf8Writer : StringWriter
    {
        /// <summary>
        /// Passing false suppresses the byte-order mark. Only the encoding the writer reports
        /// changes; the returned text is still an ordinary string.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
