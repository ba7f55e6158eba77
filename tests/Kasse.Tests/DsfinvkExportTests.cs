/*
 * Checks the DSFinV-K export. One Z closing covers a cash bon, a card bon and the Nachstorno of
 * the card bon; its export is compared table by table on selected fields. The tables are then
 * packed into a ZIP whose index.xml must list exactly the archived tables. An export without a Z
 * closing, or from an X report, must be refused.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Kasse.Core.Abschluss;
using Kasse.Core.Beleg;
using Kasse.Core.Export;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class DsfinvkExportTests
{
    /// <summary>
    /// The register and company data are fixed. The TSE data is optional, and the two loaders for
    /// bons by id and by bon number are passed on to the export unchanged.
    /// </summary>
    static IReadOnlyDictionary<string, string> Export(Testkasse kasse,
        IReadOnlyList<(Kassenbericht Abschluss, IReadOnlyList<Vorgang> Belege)> belege,
        DsfinvkExport.TseDaten? tse = null)
        => DsfinvkExport.Erzeugen(belege, new Unternehmer("Laden", "Weg 1", "12345 Ort", "12/345", "DE1"),
            new DsfinvkExport.Kassendaten(kasse.Seriennummer, "M", "K", "M", "1.0"), kasse.Steuern,
            TimeZoneInfo.Utc, tse, kasse.Stamm.Kunde, kasse.Vorgaenge.Laden, kasse.Vorgaenge.NachBonNr);

    /// <summary>Die Zeilen einer Tabelle als Feld → Wert, ohne Textbegrenzer.</summary>
    static List<Dictionary<string, string>> Csv(IReadOnlyDictionary<string, string> d, string name)
    {
        // Lines are split on CRLF with empty lines dropped, then split on semicolons with the
        // quotes stripped. The first row is the header, and each later row is paired with it field
        // by field.
        var z = d[name].Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(';').Select(f => f.Trim('"')).ToArray()).ToList();
        return z.Skip(1).Select(r => z[0].Zip(r).ToDictionary(x => x.First, x => x.Second)).ToList();
    }

    /// <summary>
    /// The chosen fields of each row are joined with "|" so that a whole table can be compared as a
    /// short list of strings.
    /// </summary>
    static IEnumerable<string> Spalten(IReadOnlyDictionary<string, string> d, string name, params string[] felder)
        => Csv(d, name).Select(r => string.Join("|", felder.Select(f => r[f])));

    [Fact]
    public async Task Z_Abschluss_mit_Bar_Karte_und_Nachstorno_ergibt_Zeilen_je_Beleg_Position_und_Steuersatz()
    {
        using var kasse = new Testkasse();
        // Brot at the reduced rate is exported under VAT key 2, Bier under key 1. Bon 1 is 214 + 2
        // · 119 = 452: key 1 gives 238 → 200 net + 38 tax, and key 2 gives 214 → 200 net + 14 tax.
        var brot = kasse.Artikel("1", "Brot", 214, Steuerkategorie.Ermaessigt);
        var bier = kasse.Artikel("2", "Bier", 119);
        var k = kasse.Kasse();
        await k.Buchen(brot, 1, null, "1");
        await k.Buchen(bier, 2, null, "1");
        await k.Bar(null);
        await k.Buchen(bier, 1, null, "1");
        var karte = await k.Karte(Zahlart.ECKarte);
        var storno = await kasse.Vorgaenge.Nachstorno(karte.Id, "1");
        // The 452 passed equals the cash total of bon 1, the only cash bon.
        await kasse.Abschluss.ZAbschluss(452, "1");
        // The TSE data for tse.csv is taken from the signature of the storno bon.
        var t = storno.TseAbschluss!;

        var d = Export(kasse, kasse.Abschluss.MitBelegen(1, 1),
            new(t.TseSeriennummer, t.SignaturAlgorithmus, t.Zeitformat, t.OeffentlicherSchluessel));

        Assert.Equal(["1|Beleg|0|4,52", "2|Beleg|0|1,19", "3|Beleg|1|-1,19"],
            Spalten(d, "transactions.csv", "BON_NR", "BON_TYP", "BON_STORNO", "UMS_BRUTTO"));
        Assert.Equal(["1|1|2,38|2,00|0,38", "1|2|2,14|2,00|0,14", "2|1|1,19|1,00|0,19", "3|1|-1,19|-1,00|-0,19"],
            Spalten(d, "transactions_vat.csv", "BON_ID", "UST_SCHLUESSEL", "BON_BRUTTO", "BON_NETTO", "BON_UST"));
        // For the storno, the quantity is -1 while the unit price stays positive at 1,19.
        Assert.Equal(["1|1|1,000|2,14", "1|2|2,000|1,19", "2|1|1,000|1,19", "3|1|-1,000|1,19"],
            Spalten(d, "lines.csv", "BON_ID", "POS_ZEILE", "MENGE", "STK_BR"));
        Assert.Equal(["2|2,14|0,14", "1|2,38|0,38", "1|1,19|0,19", "1|-1,19|-0,19"],
            Spalten(d, "lines_vat.csv", "UST_SCHLUESSEL", "POS_BRUTTO", "POS_UST"));
        Assert.Equal(["Bar|4,52", "ECKarte|1,19", "ECKarte|-1,19"], Spalten(d, "datapayment.csv", "ZAHLART_TYP", "BASISWAEH_BETRAG"));
        // The storno bon 3 must reference bon 2 of Z closing 1.
        Assert.Equal(["3|Transaktion|1|2"], Spalten(d, "references.csv", "BON_ID", "REF_TYP", "REF_Z_NR", "REF_BON_ID"));
        // The business cases are summed over all bons: key 1 gives 2,38 + 1,19 − 1,19 = 2,38, so
        // the card sale and its storno cancel out.
        Assert.Equal(["Umsatz|1|2,38|0,38", "Umsatz|2|2,14|0,14"], Spalten(d, "businesscases.csv", "GV_TYP", "UST_SCHLUESSEL", "Z_UMS_BRUTTO", "Z_UST"));
        // The closing spans bon ids 1 to 3. Card payments net to zero, so all payments and cash
        // payments are both 4,52.
        Assert.Equal(["1|1|3|4,52|4,52"], Spalten(d, "cashpointclosing.csv", "Z_NR", "Z_START_ID", "Z_ENDE_ID", "Z_SE_ZAHLUNGEN", "Z_SE_BARZAHLUNGEN"));
        Assert.Equal(3, Csv(d, "transactions_tse.csv").Count);
        Assert.Single(Csv(d, "tse.csv"));

        using var zip = new MemoryStream();
        DsfinvkExport.AlsZip(d, zip);
        zip.Position = 0;
        using var archiv = new ZipArchive(zip);
        var index = new StreamReader(archiv.GetEntry("index.xml")!.Open()).ReadToEnd();
        var tabellen = Regex.Matches(index, "<URL>(.*?)</URL>").Select(m => m.Groups[1].Value).ToList();
        // index.xml must name 15 tables. The archive must hold exactly those plus index.xml, and
        // lines.csv must come out of it unchanged.
        Assert.Equal(15, tabellen.Count);
        Assert.Equal(tabellen.Append("index.xml").Order(), archiv.Entries.Select(e => e.FullName).Order());
        Assert.Equal(d["lines.csv"], new StreamReader(archiv.GetEntry("lines.csv")!.Open()).ReadToEnd());
    }

    [Fact]
    public void Ohne_Z_Abschluss_oder_mit_X_Bericht_wird_abgelehnt()
    {
        using var kasse = new Testkasse();
        // An empty list and an X report paired with no bons must both raise ArgumentException.
        Assert.Throws<ArgumentException>(() => Export(kasse, []));
        Assert.Throws<ArgumentException>(() => Export(kasse, [(kasse.Abschluss.XBericht(), [])]));
    }
}
