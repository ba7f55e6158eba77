/*
 * Covers vouchers, stored-value cards and customer benefits in Kassiervorgang. It sells a voucher
 * and partly redeems it, tops up a card twice, and applies a customer discount. It also earns
 * bonus points on payment, spends them later, and checks that a coupon below its minimum is
 * refused.
 */
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class KundeGutscheinTests
{
    [Fact]
    public async Task Gutschein_wird_verkauft_teilweise_eingeloest_und_Wertkarte_aufgeladen()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.GutscheinVerkaufen(5000, "G-100", "1");
        var verkauf = await k.Bar(null);
        Assert.Equal((VorgangStatus.Abgeschlossen, 5000L), (verkauf.Status, verkauf.SummeCent));
        await k.WertkarteAufladen(2000, "WK-7", "1");
        await k.Bar(null);
        await k.WertkarteAufladen(1500, "WK-7", "1");
        await k.Bar(null);

        // Reopening and taking a new cashier shows that voucher balances are read from storage,
        // not from the earlier cashier instance.
        kasse.Schliessen(); kasse.Oeffnen();
        k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Pullover", 3000), 1, null, "1");
        k.GutscheinEinloesen("G-100", 2000);
        // The pending 2000 redemption already lowers the available 5000 to 3000 and the open
        // amount to 1000. After payment only the redemption is recorded as a movement.
        Assert.Equal((3000L, 1000L), (k.GutscheinVerfuegbar("G-100"), k.OffenCent));
        await k.Bar(null);

        var gutschein = kasse.Stamm.Gutschein("G-100")!;
        Assert.Equal((5000L, 3000L, -2000L), (gutschein.WertCent, gutschein.RestCent, Assert.Single(gutschein.Bewegungen).BetragCent));
        var karte = kasse.Stamm.Gutschein("WK-7")!;
        // The two top-ups add up, 2000 + 1500 = 3500, in both value and remainder.
        Assert.Equal((true, 3500L, 3500L), (karte.Wertkarte, karte.WertCent, karte.RestCent));
        var ex = Assert.Throws<InvalidOperationException>(() => k.GutscheinVerfuegbar("999"));
        Assert.Contains("unbekannt", ex.Message);
    }

    [Fact]
    public async Task Kunde_bekommt_Rabatt_Bonuspunkte_nach_Abschluss_und_loest_sie_ein_Coupon_unter_Mindestumsatz_abgelehnt()
    {
        using var kasse = new Testkasse();
        kasse.Stamm.KassenEinstellungenSpeichern(kasse.Stamm.KassenEinstellungen() with { BonusPunkteJeEuro = 2, BonusCentJePunkt = 5 }, kasse.Chef);
        kasse.Stamm.KundeSpeichern(new Kunde { Nummer = "10001", Name = "Erika Muster", RabattProzent = 10, Kartennummer = "K-55" }, kasse.Chef);
        kasse.Stamm.RabattcouponSpeichern(new Rabattcoupon { Code = "SOMMER", Bezeichnung = "Sommer", BetragCent = 500, MindestumsatzCent = 5000 }, kasse.Chef);
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Jacke", 2599), 1, null, "1");
        await k.KundeSetzen("10001", "1");
        k.RabattBon(k.Kunde!.RabattProzent, null);
        // 10 % off 2599 leaves 2339. Points are credited only once the sale is paid: 23 whole
        // euros × 2 = 46.
        Assert.Equal(2339, k.SummeCent);
        Assert.Equal(0, kasse.Stamm.Bonuspunkte("10001"));
        await k.Bar(null);
        Assert.Equal(46, kasse.Stamm.Bonuspunkte("10001"));

        await k.Buchen(kasse.Artikel("2", "Mütze", 1200), 1, null, "1");
        await k.KundenkarteScannen("K-55", "1");
        // 1200 is below the 5000 minimum, so the coupon is refused with a message naming 50,00.
        var ex = Assert.Throws<InvalidOperationException>(() => k.CouponEinloesen("SOMMER", DateOnly.FromDateTime(DateTime.Today)));
        Assert.Contains("50,00", ex.Message);
        // 40 points × 5 cents = 200 off. No customer discount is applied here, so the receipt is
        // 1000 and earns 10 × 2 = 20 points.
        Assert.Equal(200, k.BonusEinloesen(40));
        var bon = await k.Bar(null);
        Assert.Equal(1000, bon.SummeCent);
        Assert.Equal(46 - 40 + 20, kasse.Stamm.Bonuspunkte("10001"));
    }
}
