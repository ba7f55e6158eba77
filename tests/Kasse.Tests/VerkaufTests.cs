/*
 * Drives the sales screen through Kassiervorgang: scanning barcodes and scale labels, line and
 * receipt discounts, quantity changes, parking and resuming a sale, returns against an earlier
 * receipt, and deposit refunds. Each test checks the lines exposed by
 * Kassiervorgang.SichtbarePositionen or by the cashier totals. These include discount lines tied
 * to a tax rate and negative lines for returns and empties, so rounding or sign changes show up
 * directly in the expected numbers.
 */
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

/// <summary>Der Verkaufsbildschirm: buchen, Zeilen bearbeiten, parken, Rückgabe, Leergut.</summary>
public class VerkaufTests
{
    [Fact]
    public async Task EAN_Scan_und_Waagenetiketten_buchen_Artikel_und_Betrag_nach_gespeicherten_Praefixen()
    {
        using var kasse = new Testkasse();
        kasse.Gruppe(1, "Lebensmittel");
        kasse.Stamm.ArtikelSpeichern(new ArtikelStamm { Nummer = "100", Bezeichnung = "Saft", VkBruttoCent = 199, WarengruppeNr = 1, Barcodes = ["4006381333931"] }, kasse.Chef);
        kasse.Stamm.ArtikelSpeichern(new ArtikelStamm { Nummer = "42", Bezeichnung = "Käse", VkBruttoCent = 1990, Einheit = "kg", WarengruppeNr = 1 }, kasse.Chef);
        // Scale prefixes are stored as space-separated lists. After saving, only 22 marks price
        // labels and only 27 or 28 mark weight labels.
        kasse.Stamm.KassenEinstellungenSpeichern(kasse.Stamm.KassenEinstellungen() with { WaagePreisPraefixe = "22", WaageGewichtPraefixe = "27 28" }, kasse.Chef);
        var e = kasse.Stamm.KassenEinstellungen();
        var k = kasse.Kasse();

        var saft = await k.Buchen(k.Finden("4006381333931")!, 1, null, "1");
        var gewogen = await k.WaageBuchen("2700042012501", e, "1");   // PLU 00042, 1250 g
        var ausgezeichnet = await k.WaageBuchen("2200042003498", e, "1");   // PLU 00042, 3,49 €

        Assert.Equal(("100", 1m, 199L), (saft.ArtikelNr, saft.Menge, saft.BruttoCent));
        // On the weight label, 1.25 kg × 1990 = 2487.5, stored as 2488 with the kilogram price
        // kept as the unit price. The price label books quantity 1 at 349.
        Assert.Equal(("42", 1.25m, 1990L, 2488L), (gewogen!.ArtikelNr, gewogen.Menge, gewogen.EinzelpreisCent, gewogen.BruttoCent));
        Assert.Equal(("42", 1m, 349L), (ausgezeichnet!.ArtikelNr, ausgezeichnet.Menge, ausgezeichnet.BruttoCent));
        Assert.Null(await k.WaageBuchen("2100042003491", e, "1"));   // 21 ist nach dem Speichern kein Preispräfix mehr
        // The total is 199 + 2488 + 349 = 3036.
        Assert.Equal(3036, k.SummeCent);
    }

    [Fact]
    public async Task Zeilenrabatt_Mengenaenderung_und_Bonrabatt_je_Steuersatz()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        var wein = await k.Buchen(kasse.Artikel("1", "Wein", 1000), 1, null, "1");
        var brot = await k.Buchen(kasse.Artikel("2", "Brot", 300, Steuerkategorie.Ermaessigt), 1, null, "1");

        k.RabattPosition(wein.PosNr, 20, null);
        // Changing bread to 3 books a line of 3 × 300 = 900, and the old line number is no longer
        // visible.
        var neu = await k.MengeAendern(brot.PosNr, 3);
        k.RabattBon(10, null);   // Grundbetrag 800 (19 %) und 900 (7 %), Rabatt 170
        Assert.Throws<ArgumentException>(() => k.RabattBon(150, null));   // der gültige Bon-Rabatt bleibt

        Assert.Equal((3m, 300L, 900L), (neu.Menge, neu.EinzelpreisCent, neu.BruttoCent));
        var sichtbar = Kassiervorgang.SichtbarePositionen(k.Aktuell!);
        Assert.DoesNotContain(sichtbar, p => p.PosNr == brot.PosNr);
        // The line discount, 20 % of 1000 = 200, refers to the wine. The receipt discount has no
        // reference and is split per rate, the 7 % line before the 19 % line: 10 % of 900 = 90 and
        // 10 % of 800 = 80.
        Assert.Equal([(wein.PosNr, 1900, -200L), (null, 700, -90L), (null, 1900, -80L)],
            sichtbar.Where(p => p.GvTyp == GvTyp.Rabatt).Select(p => ((int?)p.BezugPosNr, p.SatzBasispunkte, p.BruttoCent)));
        // 1000 − 200 + 900 − 90 − 80 = 1530.
        Assert.Equal(1530, k.SummeCent);
    }

    [Fact]
    public async Task Bon_wird_geparkt_mit_Zeilen_zurueckgeholt_und_abgebrochen()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350), 2, null, "1");

        // Parking removes the sale from the cashier and lists it among the parked sales. Resuming
        // returns that same object as current and unparked, with its line and 700 total.
        var geparkt = k.Parken();
        Assert.Null(k.Aktuell);
        Assert.Equal(geparkt.Id, Assert.Single(k.Geparkte()).Id);

        var zurueck = k.Zurueckholen(geparkt.Id);
        Assert.Same(zurueck, k.Aktuell);
        Assert.Equal((VorgangStatus.Offen, false, 700L), (zurueck.Status, zurueck.Geparkt, zurueck.SummeCent));
        Assert.Equal(("Brot", 2m), (Assert.Single(zurueck.Positionen).Text, zurueck.Positionen[0].Menge));
        Assert.Empty(k.Geparkte());

        await Assert.ThrowsAsync<InvalidOperationException>(() => k.Bar(0));   // nichts gegeben: keine Zahlung
        // Cancelling writes an abort receipt and marks the stored sale cancelled, after which
        // resuming it is refused.
        var abgebrochen = await k.Abbrechen("Abbruch durch Bediener");
        Assert.Null(k.Aktuell);
        Assert.Equal(VorgangStatus.Abgebrochen, kasse.Vorgaenge.Laden(geparkt.Id)!.Status);
        Assert.Equal(Belegtyp.AVBelegabbruch, abgebrochen!.Belegtyp);
        var f = Assert.Throws<InvalidOperationException>(() => k.Zurueckholen(geparkt.Id));
        Assert.Contains("nicht mehr geparkt", f.Message);
    }

    [Fact]
    public async Task Teilrueckgabe_erstattet_Preis_nach_Bonrabatt_und_Mehrmenge_wird_abgewiesen()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        var brot = await k.Buchen(kasse.Artikel("1", "Brot", 250, Steuerkategorie.Ermaessigt), 3, null, "1");
        await k.Buchen(kasse.Artikel("2", "Bier", 420), 1, null, "1");
        k.RabattBon(10, null);   // 75 auf Brot (7 %), 42 auf Bier
        var verkauf = await k.Bar(null);

        var bon = k.BonSuchen(verkauf.BonNr!.Value)!;
        var zeile = Assert.Single(k.Rueckgabefaehig(bon), z => z.Position.PosNr == brot.PosNr);
        // The unit price after the receipt discount is (3 × 250 − 75) / 3 = 225.
        Assert.Equal((3m, 3m, 225L), (zeile.Verkauft, zeile.NochMoeglich, zeile.EinzelpreisNachRabattCent));
        // Returning 2 books −2 × 225 = −450 at 7 % in a new sale, with its origin given as
        // BonNr/PosNr. Paying it closes a −450 receipt.
        var rueck = await k.RueckgabeBuchenAsync(bon, brot.PosNr, 2, "1");
        var rueckBon = await k.Bar(null);

        Assert.Equal((-2m, -450L, 700, $"{verkauf.BonNr}/{brot.PosNr}"), (rueck.Menge, rueck.BruttoCent, rueck.SatzBasispunkte, rueck.Herkunft));
        Assert.Equal((VorgangStatus.Abgeschlossen, -450L), (rueckBon.Status, rueckBon.SummeCent));
        Assert.Equal(1m, k.Rueckgabefaehig(bon).Single(z => z.Position.PosNr == brot.PosNr).NochMoeglich);
        // Only 1 of 3 remains returnable, so asking for 2 fails and leaves no sale open.
        var f = await Assert.ThrowsAsync<InvalidOperationException>(() => k.RueckgabeBuchenAsync(bon, brot.PosNr, 2, "1"));
        Assert.Contains("Höchstens 1", f.Message);
        Assert.Null(k.Aktuell);
    }

    [Fact]
    public async Task Leergut_wird_negativ_als_Pfandrueckzahlung_gebucht_und_mindert_den_Bon()
    {
        using var kasse = new Testkasse();
        // Defines one deposit kind; the expected −15 cents each at 700 basis points match the
        // numbers in this setting.
        kasse.Stamm.KassenEinstellungenSpeichern(kasse.Stamm.KassenEinstellungen() with { Leergutsorten = "Milchflasche=15:7" }, kasse.Chef);
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Bier", 420), 1, null, "1");

        var betrag = await k.LeergutBuchen(150, "1");
        var sorte = Assert.Single(Leergutsorte.Lesen(kasse.Stamm.KassenEinstellungen().Leergutsorten));
        var flaschen = await k.LeergutSorteBuchen(sorte, 4, "1");

        // A free amount of 150 books −150 at 19 %, and four bottles book 4 × −15 = −60.
        Assert.Equal((GvTyp.PfandRueckzahlung, 1m, -150L, 1900), (betrag.GvTyp, betrag.Menge, betrag.BruttoCent, betrag.SatzBasispunkte));
        Assert.Equal((GvTyp.PfandRueckzahlung, 4m, -15L, -60L, 700), (flaschen.GvTyp, flaschen.Menge, flaschen.EinzelpreisCent, flaschen.BruttoCent, flaschen.SatzBasispunkte));
        // 420 − 150 − 60 = 210. A zero amount is refused, and payment keeps the total at 210.
        Assert.Equal(210, k.SummeCent);
        await Assert.ThrowsAsync<ArgumentException>(() => k.LeergutBuchen(0, "1"));
        Assert.Equal(210, (await k.Bar(null)).SummeCent);
    }
}
