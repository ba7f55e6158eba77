/*
 * End-to-end runs of the flows the app starts through Kasse.Core, each on its own Testkasse that
 * is disposed when the test ends. They cover an online order posted over HTTP and booked as a
 * receipt, DATEV bookings after a Z closing, a SEPA debit file, a CSV article import, an encrypted
 * backup round trip, a customer invoice as text and XRechnung, and a receipt closed during a TSE
 * outage. Amounts are in cents throughout, and expected values are worked from the booked prices.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using Kasse.Core.Abschluss;
using Kasse.Core.Beleg;
using Kasse.Core.Bestellannahme;
using Kasse.Core.Export;
using Kasse.Core.Journal;
using Kasse.Core.Sicherung;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

/// <summary>Je ein Durchlauf der Abläufe, die das Programm über Kasse.Core anstößt.</summary>
public class AblaufTests
{
    /// <summary>
    /// Exports and invoice text get a fixed UTC zone, so their results do not depend on the
    /// machine's local time zone.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Utc;

    [Fact]
    public async Task Onlinebestellung_ueber_HTTP_wird_gekoppelt_und_als_Bon_gebucht()
    {
        using var kasse = new Testkasse();
        var code = kasse.Bestellungen.KopplungscodeErzeugen();
        // Port 0 lets the system choose a free loopback port, which is read back from server.Port
        // for the client's base address.
        using var server = new BestellServer(IPAddress.Loopback, 0, a => BestellSchnittstelle.Verarbeiten(kasse.Bestellungen, a));
        server.Starten();
        using var http = new HttpClient { BaseAddress = new($"http://127.0.0.1:{server.Port}/kassova/v1/"), Timeout = TimeSpan.FromSeconds(10) };

        // Pairing sends the code from KopplungscodeErzeugen; the returned "schluessel" becomes the
        // Bearer token for every later request.
        var kopplung = await (await http.PostAsJsonAsync("koppeln", new { code, geraet = "Lieferportal" })).Content.ReadFromJsonAsync<JsonElement>();
        http.DefaultRequestHeaders.Authorization = new("Bearer", kopplung.GetProperty("schluessel").GetString());
        // Two pizzas at 1800 plus a 200 delivery fee give the 2000 total, marked as already paid
        // online.
        var antwort = await http.PostAsJsonAsync("bestellungen", new
        {
            id = "A-1", nummer = 7, art = "LIEFERUNG", zahlweise = "ONLINE", bezahlt = true, zahlartText = "Kreditkarte",
            positionen = new[] { new { text = "Pizza", menge = 2, gesamtCent = 1800, steuersatz = 7 } },
            liefergebuehrCent = 200, gesamtCent = 2000,
        });

        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Equal("gebucht", (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ergebnis").GetString());
        var b = kasse.Bestellungen.Laden("A-1")!;
        Assert.Equal(EingangsStatus.Gebucht, b.Status);
        var v = kasse.Vorgaenge.Laden(b.VorgangId!.Value)!;
        // The stored order points to a closed receipt with the same receipt number and the full
        // 2000 sum.
        Assert.Equal((VorgangStatus.Abgeschlossen, b.BonNr, 2000L), (v.Status, v.BonNr, v.SummeCent));
        // The delivery fee becomes its own receipt line with quantity 1.
        Assert.Equal([("Pizza", 2m, 1800L), ("Liefergebühr", 1m, 200L)], v.Positionen.Select(p => (p.Text, p.Menge, p.BruttoCent)));
        var z = Assert.Single(v.Zahlungen);
        // The online payment is a single payment of the full amount, labelled "Online: " plus the
        // order's payment text.
        Assert.Equal((Zahlart.ElZahlungsdienstleister, 2000L, "Online: Kreditkarte"), (z.Zahlart, z.BetragCent, z.Bezeichnung));
    }

    [Fact]
    public async Task Datev_bucht_Erloese_je_Satz_und_Karte_auf_Geldtransit()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        // Bread at 214 on the reduced rate is paid in cash; two beers at 119, 238 in all, are paid
        // by card.
        await k.Buchen(kasse.Artikel("1", "Brot", 214, Steuerkategorie.Ermaessigt), 1, null, "1");
        await k.Bar(null);
        await k.Buchen(kasse.Artikel("2", "Bier", 119), 2, null, "1");
        await k.Karte(Zahlart.ECKarte);
        await kasse.Abschluss.ZAbschluss(214, "1");

        var konten = kasse.Stamm.DatevKonten();
        var buchungen = DatevExport.Buchungen(kasse.Abschluss.Abschluesse(), konten, Zone);

        // Revenue goes from account 1000 to 8400 (238) and 8300 (214) by rate, and the card amount
        // of 238 is booked between 1360 and 1000.
        Assert.Equal([(238L, 1000, 8400), (214L, 1000, 8300), (238L, 1360, 1000)],
            buchungen.Select(b => (b.BetragCent, b.Konto, b.Gegenkonto)));
        Assert.All(buchungen, b => Assert.Equal("Z1", b.Beleg));
        // The CSV line shows 2,14 with a comma, debit side "S", EUR and the accounts 1000 and
        // 8300.
        Assert.Contains("\r\n2,14;\"S\";\"EUR\";;;;1000;8300;", DatevExport.Csv(buchungen, konten, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task Sepa_Datei_enthaelt_Schuldner_Iban_Betrag_und_verlangt_Glaeubiger_Id()
    {
        using var kasse = new Testkasse();
        // The IBAN is stored with spaces; the XML must carry it without them.
        kasse.Stamm.KundeSpeichern(new Kunde { Nummer = "10001", Name = "Erika Muster", Iban = "DE02 1203 0000 0000 2020 51", Mandatsreferenz = "M-7" }, kasse.Chef);
        var k = kasse.Kasse();
        await k.KundeSetzen("10001", "1");
        // Two crates at 1250 give 2500 cents, which the XML states as "25.00".
        await k.Buchen(kasse.Artikel("1", "Kiste", 1250), 2, null, "1");
        await k.SepaLastschrift();

        // The window from one hour before to one hour after now covers the receipt just closed.
        DateTimeOffset a = DateTimeOffset.UtcNow.AddHours(-1), b = a.AddHours(2);
        var posten = SepaLastschrift.Sammeln(Auswertungen.Bons(kasse.Vorgaenge.BeendeteZwischen(a, b), a, b), kasse.Stamm.Kunde);
        var e = kasse.Stamm.BelegEinstellungen();
        // Creditor IBAN and creditor ID are set only on copies made with "with"; the unchanged
        // settings make the same call throw.
        var xml = XDocument.Parse(SepaLastschrift.Xml(posten,
            e with { Rechnung = e.Rechnung with { Iban = "DE89370400440532013000", GlaeubigerId = "DE98ZZZ09999999999" } },
            new DateOnly(2026, 5, 4), DateTimeOffset.UtcNow));

        XNamespace n = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
        var tx = Assert.Single(xml.Descendants(n + "DrctDbtTxInf"));
        Assert.Equal("Erika Muster", tx.Element(n + "Dbtr")!.Element(n + "Nm")!.Value);
        Assert.Equal("DE02120300000000202051", tx.Descendants(n + "DbtrAcct").Descendants(n + "IBAN").Single().Value);
        Assert.Equal("25.00", tx.Element(n + "InstdAmt")!.Value);
        Assert.Equal("M-7", tx.Descendants(n + "MndtId").Single().Value);
        Assert.Throws<InvalidOperationException>(() => SepaLastschrift.Xml(posten, e, new DateOnly(2026, 5, 4), DateTimeOffset.UtcNow));
    }

    [Fact]
    public void Csv_Import_legt_Artikel_mit_Preis_und_Gruppe_an_und_meldet_falschen_Preis()
    {
        using var kasse = new Testkasse();
        kasse.Gruppe(3, "Obst");
        var csv = "Art.-Nr.;Bezeichnung;Warengruppe;MwSt;VK-Preis;Basismenge\r\n100;Apfel;3;7;1,99;0.5\r\n101;Wein;3;19 %;1.234,50;0,75\r\n102;Kaputt;3;19;zwei Euro\r\n";
        var spalten = CsvImport.SpaltenErmitteln("Art.-Nr.;Bezeichnung;Warengruppe;MwSt;VK-Preis", ';');
        // The header given to SpaltenErmitteln lacks the base quantity, so its column is set by
        // hand.
        spalten[ImportFeld.Basismenge] = 6;

        var ergebnis = CsvImport.Importieren(csv, new ImportDefinition("Definition 1", spalten), kasse.Stamm, kasse.Chef, kasse.Steuern, DateTimeOffset.UtcNow);

        Assert.Equal((2, 0), (ergebnis.Neu, ergebnis.Aktualisiert));
        var apfel = kasse.Stamm.Artikel("100")!;
        Assert.Equal(("Apfel", 199L, 3, Steuerkategorie.Ermaessigt), (apfel.Bezeichnung, apfel.VkBruttoCent, apfel.WarengruppeNr, apfel.Steuerkategorie));
        // "1.234,50" is read with a German thousands separator as 123450 cents, and "19 %" maps to
        // the general rate.
        Assert.Equal((123450L, Steuerkategorie.Allgemein), (kasse.Stamm.Artikel("101")!.VkBruttoCent, kasse.Stamm.Artikel("101")!.Steuerkategorie));
        Assert.Equal((0.5m, 0.75m), (apfel.Basismenge, kasse.Stamm.Artikel("101")!.Basismenge));
        var fehler = Assert.Single(ergebnis.Fehler);
        Assert.Equal(4, fehler.Zeile);
        Assert.Contains("zwei Euro", fehler.Meldung);
        Assert.Null(kasse.Stamm.Artikel("102"));
    }

    [Fact]
    public async Task Verschluesselte_Sicherung_gibt_dieselben_Bytes_zurueck_und_weist_falsches_Kennwort_ab()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350), 1, null, "1");
        await k.Bar(null);
        var lokal = kasse.Datenbank.Sichern(Path.Combine(kasse.Ordner, "Sicherung"), 3, DateTimeOffset.UtcNow);
        var ksv = Path.Combine(kasse.Ordner, "sicherung" + SicherungsDatei.Endung);
        var zurueck = Path.Combine(kasse.Ordner, "zurueck.db");

        SicherungsDatei.Verschluesseln(lokal, ksv, "richtiges Kennwort", 10_000);
        SicherungsDatei.Entschluesseln(ksv, zurueck, "richtiges Kennwort");

        // Decrypting gives back the exact database bytes, while the first 64 bytes of the
        // encrypted file differ from the plain file.
        Assert.Equal(File.ReadAllBytes(lokal), File.ReadAllBytes(zurueck));
        Assert.NotEqual(File.ReadAllBytes(lokal).Take(64), File.ReadAllBytes(ksv).Take(64));
        var falsch = Path.Combine(kasse.Ordner, "falsch.db");
        // A wrong password fails with a message naming the password and leaves no output file
        // behind.
        var f = Assert.Throws<SicherungFehler>(() => SicherungsDatei.Entschluesseln(ksv, falsch, "falsches Kennwort"));
        Assert.Contains("Kennwort", f.Message);
        Assert.False(File.Exists(falsch));
    }

    [Fact]
    public async Task Rechnung_an_Kunden_nennt_Nummer_Zeilen_und_Steuer()
    {
        using var kasse = new Testkasse();
        kasse.Stamm.KundeSpeichern(new Kunde { Nummer = "10001", Name = "Hans Kunde", Firma = "Kunde GmbH", Strasse = "Weg 2", Plz = "10115", Ort = "Berlin" }, kasse.Chef);
        var k = kasse.Kasse();
        await k.KundeSetzen("10001", "1");
        await k.Buchen(kasse.Artikel("1", "Brot", 214, Steuerkategorie.Ermaessigt), 1, null, "1");
        await k.Buchen(kasse.Artikel("2", "Bier", 119), 2, null, "1");
        var bon = await k.Rechnung();

        // One open item of 452 results: 214 for bread plus 2 × 119 for beer.
        var op = Assert.Single(kasse.Stamm.OffenePosten());
        Assert.Equal((bon.Id, 452L), (op.VorgangId, op.BetragCent));
        var text = Rechnungsdokument.Text(kasse.Vorgaenge.Laden(op.VorgangId)!, op, kasse.Stamm.Kunde("10001")!, kasse.Stamm.BelegEinstellungen(), Zone);

        // The invoice number is R, four digits, then a five-digit counter starting at 00001.
        Assert.Matches(@"RECHNUNG R\d{4}-00001", text);
        Assert.Contains("Kunde GmbH", text);
        Assert.Matches(@"1  Brot\s+7% +2,14", text);
        Assert.Matches(@"2  Bier\s+19% +2,38", text);
        // Tax is grouped per rate: 0,38 in 2,38 at 19 % and 0,14 in 2,14 at 7 %.
        Assert.Matches(@"Umsatzsteuer 19 %\s+0,38", text);
        Assert.Matches(@"Umsatzsteuer 7 %\s+0,14", text);
        Assert.Matches(@"Rechnungsbetrag EUR\s+4,52", text);
        // The payment label of the invoice receipt does not appear in the document text.
        Assert.DoesNotContain("Auf Rechnung", text);

        // Tax-exempt and non-taxable lines at 0 % stay two groups with their own codes.
        await k.KundeSetzen("10001", "1");
        await k.Buchen(kasse.Artikel("3", "Ausfuhr", 500, Steuerkategorie.Steuerfrei), 1, null, "1");
        await k.Buchen(kasse.Artikel("4", "Gutschein", 300, Steuerkategorie.NullOderNichtSteuerbar), 1, null, "1");
        var frei = await k.Rechnung();
        var xml = XDocument.Parse(Rechnungsdokument.XRechnung(kasse.Vorgaenge.Laden(frei.Id)!,
            kasse.Stamm.OffenePosten().Single(o => o.VorgangId == frei.Id), kasse.Stamm.Kunde("10001")!, kasse.Stamm.BelegEinstellungen(), Zone));
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        // The 0 % lines form two tax subtotals with category codes E and Z, and only one exemption
        // reason is written.
        Assert.Equal(["E", "Z"], xml.Descendants(cac + "TaxSubtotal").Select(t => t.Element(cac + "TaxCategory")!.Elements().First().Value).Order());
        Assert.Single(xml.Descendants().Where(e => e.Name.LocalName == "TaxExemptionReason"));
    }

    [Fact]
    public async Task Bei_TSE_Ausfall_wird_der_Bon_trotzdem_abgeschlossen_und_der_Ausfall_protokolliert()
    {
        using var kasse = new Testkasse();
        // With the TSE unavailable, the receipt is still closed, with no signature and the error
        // text kept.
        kasse.Tse.Verfuegbar = false;
        var k = kasse.Kasse();
        var brot = kasse.Artikel("1", "Brot", 350);
        await k.Buchen(brot, 1, null, "1");
        // 350 paid with 500 leaves 150 change on receipt number 1.
        var v = await k.Bar(500);

        Assert.Equal((VorgangStatus.Abgeschlossen, 1L, 150L), (v.Status, v.BonNr, v.RueckgeldCent));
        Assert.True(v.TseAusgefallen);
        Assert.Null(v.TseAbschluss);
        Assert.Contains("nicht erreichbar", v.TseFehler);
        Assert.True(kasse.Vorgaenge.Laden(v.Id)!.TseAusgefallen);
        // The outage start is journaled exactly once.
        Assert.Single(kasse.Journal.Lesen(), j => j.Ereignis == Ereignisse.TseAusfallBeginn);

        // Once the TSE is back, the next receipt is signed normally and the outage end is
        // journaled once.
        kasse.Tse.Verfuegbar = true;
        await k.Buchen(brot, 1, null, "1");
        Assert.False((await k.Bar(null)).TseAusgefallen);
        Assert.Single(kasse.Journal.Lesen(), j => j.Ereignis == Ereignisse.TseAusfallEnde);
    }
}
