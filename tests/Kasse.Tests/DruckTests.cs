/*
 * Checks printed output. It covers the ESC/POS bytes of a paid bon with and without QR code and
 * drawer kick, the EAN-13 bar pattern with its check digit, shelf-label data including the unit
 * price, and kitchen tickets split per printer with storno lines and optional numbering.
 */
using Kasse.Core.Beleg;
using Kasse.Core.Gastro;
using Kasse.Core.Stammdaten;

namespace Kasse.Tests;

public class DruckTests
{
    /// <summary>
    /// Searches for the byte sequence anywhere in the output, since only the presence of commands
    /// and texts is asserted, not their position.
    /// </summary>
    private static bool Enthaelt(byte[] b, params byte[] teil) => b.AsSpan().IndexOf(teil) >= 0;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Bezahlter_Bon_wird_zu_EscPos_Bytes(bool qrUndSchublade)
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Käse", 499), 1, null, "1");
        var v = await k.Bar(1000);
        var e = new BelegEinstellungen { Kopftext = "Frühstück ab 4,90 €" };
        var zeilen = Belegdruck.Zeilen(v, e.Firma, TimeZoneInfo.Utc, true, e);

        var b = EscPos.Erzeugen(zeilen, qrUndSchublade, qrUndSchublade);

        // The output must start with ESC @ (initialise) and ESC t selecting character table 19.
        // Umlauts and the euro sign are then expected as single bytes: ä 0x84, ü 0x81, € 0xD5.
        Assert.Equal([0x1B, 0x40, 0x1B, 0x74, 19], b[..5]);
        Assert.True(Enthaelt(b, [.. "K"u8, 0x84, .. "se"u8]));
        Assert.True(Enthaelt(b, [.. "Fr"u8, 0x81, .. "hst"u8, 0x81, .. "ck ab 4,90 "u8, 0xD5]));
        // GS k 73 prints a CODE128 barcode. Its length byte counts "{BBON" (5 bytes) plus the
        // digits of the bon number, so bon 1 gives 6.
        Assert.True(Enthaelt(b, [0x1D, 0x6B, 73, (byte)(v.BonNr!.Value.ToString().Length + 5), .. "{BBON"u8]));
        // GS ( k with function 81 prints the stored QR code, and ESC p 0 kicks the drawer. Both
        // must appear only when the flag is set, while the output must always end with the cut
        // command GS V 1.
        Assert.Equal(qrUndSchublade, Enthaelt(b, 0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48));
        Assert.Equal(qrUndSchublade, Enthaelt(b, 0x1B, 0x70, 0));
        Assert.Equal([0x1D, 0x56, 1], b[^3..]);
    }

    [Fact]
    public void Ean13_Muster_und_Pruefziffer()
    {
        // The expected pattern is the start guard 101, six left digits, the middle guard 01010,
        // six right digits and the end guard 101. The check digit is traced as
        // 4+0+0+18+3+24+1+9+3+9+9+9 = 89, so 10 − 9 = 1. An ending in 2, or only twelve digits,
        // must throw.
        Assert.Equal("101" + "0001101" + "0100111" + "0101111" + "0111101" + "0001001" + "0110011" + "01010"
            + "1000010" + "1000010" + "1000010" + "1110100" + "1000010" + "1100110" + "101",
            Ean13.Muster("4006381333931"));
        Assert.Throws<ArgumentException>(() => Ean13.Muster("4006381333932"));
        Assert.Throws<ArgumentException>(() => Ean13.Muster("400638133393"));
    }

    [Fact]
    public void Etikett_mit_Grundpreis_und_Strichcode()
    {
        using var kasse = new Testkasse();
        kasse.Gruppe(1, "Molkerei");
        // The first barcode has a wrong check digit, and the label is expected to use the valid
        // second one. The unit price is traced as 299 per 250 g, so 299 · 4 = 1196 per kg, shown
        // as 11,96 €.
        kasse.Stamm.ArtikelSpeichern(new ArtikelStamm
        {
            Nummer = "123", Bezeichnung = "Butter", Bezeichnung2 = "Süßrahm", VkBruttoCent = 299, WarengruppeNr = 1,
            Basismenge = 250, EinheitBasismenge = "g", Barcodes = ["4006381333932", "4006381333931"],
        }, kasse.Chef);

        var d = Etiketten.Daten(kasse.Stamm.Artikel("123")!);

        Assert.Equal(new EtikettDaten("123", "Butter", "Süßrahm", "2,99 €", "1 kg = 11,96 €", "4006381333931"), d);
    }

    [Fact]
    public async Task Kuechenbons_je_Drucker_mit_Storno_und_Nummer()
    {
        using var kasse = new Testkasse();
        // Each group names a kitchen printer, so food goes to printer 1 and drinks to printer 2,
        // giving one ticket per printer in printer order.
        kasse.Gruppe(1, "Speisen", g => g with { Kuechendrucker = 1 });
        kasse.Gruppe(2, "Getränke", g => g with { Kuechendrucker = 2 });
        var schnitzel = kasse.Artikel("10", "Schnitzel", 1450, gruppe: 1);
        var salat = kasse.Artikel("11", "Salat", 650, gruppe: 1);
        var bier = kasse.Artikel("20", "Bier", 420, gruppe: 2);
        var k = kasse.Kasse();
        k.TischOeffnen(5, "Anna", false, false);
        var s = await k.Buchen(schnitzel, 1, null, "Anna");
        await k.Buchen(schnitzel, 1, null, "Anna");
        var sa = await k.Buchen(salat, 1, null, "Anna");
        await k.Buchen(bier, 1, null, "Anna");
        k.KuecheninfoSetzen(sa.PosNr, "ohne Zwiebeln");
        var einst = new GastroEinstellungen();
        // The fixed time with a +1 h offset is expected to print as 18:30. The last argument, 17,
        // appears as "Nr. 17" in the header.
        var zeit = new DateTimeOffset(2025, 3, 1, 18, 30, 0, TimeSpan.FromHours(1));

        var bons = Kuechenbon.Erstellen(await k.KuechenbonErstellen(), einst, kasse.Stamm, 5, "Anna", zeit, 17);

        Assert.Equal([1, 2], bons.Select(b => b.DruckerNr));
        var kueche = bons[0].Zeilen.Select(z => z.Text).ToList();
        Assert.Equal(["KÜCHE", "Tisch 5", "01.03. 18:30  Anna  Nr. 17"], kueche[..3]);
        // The two separate Schnitzel bookings are merged into "2 x Schnitzel". The kitchen note
        // follows its position as an indented line; the fourth and the last line are not checked.
        Assert.Equal(["2 x Schnitzel", "1 x Salat", "   >> ohne Zwiebeln"], kueche[4..^1]);
        Assert.Contains(bons[1].Zeilen, z => z.Text == "1 x Bier");
        Assert.DoesNotContain(bons[1].Zeilen, z => z.Text.Contains("Schnitzel"));

        await k.Stornieren(s.PosNr);
        // After one Schnitzel is cancelled, the next run yields only one ticket, carrying a STORNO
        // line. With numbering switched off the header has no number.
        var storno = Assert.Single(Kuechenbon.Erstellen(await k.KuechenbonErstellen(),
            einst with { KuechenbonNummerieren = false }, kasse.Stamm, 5, "Anna", zeit, 18));
        Assert.Contains(storno.Zeilen, z => z.Text == "STORNO 1 x Schnitzel");
        Assert.Contains(storno.Zeilen, z => z.Text == "01.03. 18:30  Anna");
    }
}
