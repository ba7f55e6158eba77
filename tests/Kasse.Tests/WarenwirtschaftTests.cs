/*
 * These tests cover the warehouse and receivables functions of the Stamm service: an invoice that
 * becomes an open item and is dunned and then paid, stock changes from goods receipt, sales and
 * stocktaking, and supplier orders built from a reorder suggestion and received in parts. Each
 * test creates its own Testkasse and disposes it at the end. Setup goes through kasse.Stamm, till
 * operations go through the object returned by kasse.Kasse(), and the results are then read back
 * from Stamm.
 */
using Kasse.Core.Stammdaten;

namespace Kasse.Tests;

/// <summary>Offene Posten mit Mahnung, Lager (Wareneingang, Inventur) und Bestellungen beim Lieferanten.</summary>
public class WarenwirtschaftTests
{
    [Fact]
    public async Task Rechnung_wird_offener_Posten_gemahnt_bezahlt_und_danach_nicht_mehr_gemahnt()
    {
        using var kasse = new Testkasse();
        kasse.Stamm.KundeSpeichern(new Kunde { Nummer = "10001", Name = "Hans Kunde", ZahlungszielTage = 30 }, kasse.Chef);
        var k = kasse.Kasse();
        await k.KundeSetzen("10001", "1");
        await k.Buchen(kasse.Artikel("1", "Kiste", 1250), 2, null, "1");
        await k.Rechnung();
        var op = Assert.Single(kasse.Stamm.OffenePosten());
        Assert.Equal(("10001", 0, DateOnly.FromDateTime(op.DatumUtc.UtcDateTime).AddDays(30)), (op.KundeNr, op.Mahnstufe, op.Faellig));

        var heute = new DateOnly(2026, 6, 1);
        // Each dunning run raises the dunning level by one, from 0 to 1 here, and records the run
        // date as LetzteMahnung.
        kasse.Stamm.Mahnen(op.RechnungsNr, heute, kasse.Chef);
        Assert.Equal((1, heute), (kasse.Stamm.OffenerPosten(op.RechnungsNr)!.Mahnstufe, kasse.Stamm.OffenerPosten(op.RechnungsNr)!.LetzteMahnung));

        // The receivable is collected at the till and then paid in cash. The cash receipt number
        // links the payment to the open item.
        await k.ForderungKassieren(op.RechnungsNr, null, "1");
        var zahlung = await k.Bar(null);
        var bezahlt = kasse.Stamm.OffenerPosten(op.RechnungsNr)!;
        Assert.Equal((2500L, 0L, true), (bezahlt.BezahltCent, bezahlt.OffenCent, bezahlt.Erledigt));
        Assert.Equal((zahlung.BonNr, 2500L), (Assert.Single(bezahlt.Zahlungen).BonNr, bezahlt.Zahlungen[0].BetragCent));
        // Without an argument OffenePosten leaves out settled items. With true it includes them,
        // so the paid invoice still appears there.
        Assert.Empty(kasse.Stamm.OffenePosten());
        Assert.Single(kasse.Stamm.OffenePosten(true));
        // Dunning an item that is already paid must fail with a message containing "bezahlt" and
        // must leave the level at 1.
        var f = Assert.Throws<InvalidOperationException>(() => kasse.Stamm.Mahnen(op.RechnungsNr, heute.AddDays(14), kasse.Chef));
        Assert.Contains("bezahlt", f.Message);
        Assert.Equal(1, kasse.Stamm.OffenerPosten(op.RechnungsNr)!.Mahnstufe);
    }

    [Fact]
    public async Task Wareneingang_und_Inventur_buchen_Bestand_und_Differenz_als_Bewegungen()
    {
        using var kasse = new Testkasse();
        var cola = kasse.Artikel("1", "Cola", 250);

        // Wareneingang returns the new stock level, 0 + 10 = 10, and stores the given purchase
        // price 95 on the article.
        Assert.Equal(10m, kasse.Stamm.Wareneingang("1", 10, 95, "LS-4711", kasse.Chef));
        Assert.Equal(95L, kasse.Stamm.Artikel("1")!.EkNettoCent);
        var k = kasse.Kasse();
        await k.Buchen(cola, 3, null, "1");
        await k.Bar(null);
        Assert.Equal(7m, kasse.Stamm.Bestand("1"));
        // Inventur takes the counted quantity and returns it as the new stock. It books the
        // difference 5 − 7 = −2 as a movement with document "Inventur" and no purchase price.
        Assert.Equal(5m, kasse.Stamm.Inventur("1", 5, kasse.Chef));

        Assert.Equal(5m, kasse.Stamm.Bestand("1"));
        Assert.Equal(
            [(LagerbewegungArt.Wareneingang, 10m, 10m, "LS-4711", (long?)95), (LagerbewegungArt.Inventur, -2m, 5m, "Inventur", null)],
            kasse.Stamm.Lagerbewegungen("1").Select(b => (b.Art, b.Menge, b.BestandDanach, b.Beleg, b.EkCent)));
        Assert.All(kasse.Stamm.Lagerbewegungen("1"), b => Assert.Equal("1", b.Bediener));
        // A receipt quantity of zero is rejected with an ArgumentException.
        Assert.Throws<ArgumentException>(() => kasse.Stamm.Wareneingang("1", 0, null, null, kasse.Chef));
    }

    [Fact]
    public void Bestellung_beim_Lieferanten_erhoeht_beim_Eingang_den_Bestand_und_wird_geliefert()
    {
        using var kasse = new Testkasse();
        kasse.Stamm.LieferantSpeichern(new Lieferant { Nummer = "L1", Name = "Getränke Müller" }, kasse.Chef);
        kasse.Gruppe(1, "Getränke");
        kasse.Stamm.ArtikelSpeichern(new ArtikelStamm { Nummer = "1", Bezeichnung = "Wasser", VkBruttoCent = 100, WarengruppeNr = 1,
            LieferantNr = "L1", EkNettoCent = 40, Mindestbestand = 5, Sollbestand = 20 }, kasse.Chef);
        kasse.Stamm.ArtikelSpeichern(new ArtikelStamm { Nummer = "2", Bezeichnung = "Saft", VkBruttoCent = 200, WarengruppeNr = 1,
            LieferantNr = "L1", EkNettoCent = 90, Mindestbestand = 2, Sollbestand = 6 }, kasse.Chef);

        var b = kasse.Stamm.BestellungSpeichern(Assert.Single(kasse.Stamm.Bestellvorschlag()), kasse.Chef);
        b = kasse.Stamm.BestellungSpeichern(b with { Status = BestellStatus.Bestellt }, kasse.Chef);
        Assert.Equal(("L1", 20 * 40 + 6 * 90L), (b.LieferantNr, b.SummeCent));

        // This partial receipt leaves 2 units of Saft open, so the order keeps the status
        // Bestellt.
        b = kasse.Stamm.BestellungEingang(b.Nr, new Dictionary<string, decimal> { ["1"] = 20, ["2"] = 4 }, kasse.Chef);
        Assert.Equal((BestellStatus.Bestellt, 20m, 4m), (b.Status, kasse.Stamm.Bestand("1"), kasse.Stamm.Bestand("2")));
        // The remaining 2 units complete every line, which moves the order to Geliefert and brings
        // Saft stock to 4 + 2 = 6.
        b = kasse.Stamm.BestellungEingang(b.Nr, new Dictionary<string, decimal> { ["2"] = 2 }, kasse.Chef);

        Assert.Equal((BestellStatus.Geliefert, 6m), (kasse.Stamm.Bestellung(b.Nr)!.Status, kasse.Stamm.Bestand("2")));
        Assert.Equal([("1", 20m, 20m), ("2", 6m, 6m)], b.Positionen.Select(p => (p.ArtikelNr, p.Menge, p.Geliefert)));
        // The completed order is no longer listed by Bestellungen().
        Assert.Empty(kasse.Stamm.Bestellungen());
        Assert.Equal($"Bestellung {b.Nr}", kasse.Stamm.Lagerbewegungen("2")[^1].Beleg);
        // A receipt against a completed order must fail with "abgeschlossen" and must not change
        // stock.
        var f = Assert.Throws<InvalidOperationException>(() => kasse.Stamm.BestellungEingang(b.Nr, new Dictionary<string, decimal> { ["1"] = 1 }, kasse.Chef));
        Assert.Contains("abgeschlossen", f.Message);
        Assert.Equal(20m, kasse.Stamm.Bestand("1"));
    }
}
