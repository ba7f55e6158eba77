/*
 * Checks the core sales flow against SQLite. A cash sale is signed by the TSE simulator and
 * survives closing and reopening the database. The journal chain detects an entry changed behind
 * its back. The Z report groups totals by tax rate and payment type, and backups keep only the
 * newest copies.
 */
using Kasse.Core.Journal;
using Kasse.Core.Sicherung;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class KasseGrundTests
{
    [Fact]
    public async Task Barverkauf_wird_signiert_gespeichert_und_nach_Neuoeffnen_gelesen()
    {
        using var kasse = new Testkasse();
        var brot = kasse.Artikel("1", "Brot", 350, Steuerkategorie.Ermaessigt);
        var bier = kasse.Artikel("2", "Bier", 420);
        var k = kasse.Kasse();
        await k.Buchen(brot, 2, null, "1");
        await k.Buchen(bier, 1, null, "1");
        // Bread 2 × 350 plus beer 420 makes 1120; 2000 tendered leaves 880 change.
        var v = await k.Bar(2000);

        Assert.Equal(VorgangStatus.Abgeschlossen, v.Status);
        Assert.NotNull(v.BonNr);
        Assert.NotNull(v.TseAbschluss);
        Assert.Equal(1120, v.SummeCent);
        Assert.Equal(880, v.RueckgeldCent);

        // Closing and reopening rebuilds every service on the same file, so the sale, its two
        // lines and the stored signature must come back from disk.
        kasse.Schliessen();
        kasse.Oeffnen();
        var gelesen = kasse.Vorgaenge.Laden(v.Id);
        Assert.NotNull(gelesen);
        Assert.Equal(v.BonNr, gelesen!.BonNr);
        Assert.Equal(2, gelesen.Positionen.Count);
        Assert.Equal(v.TseAbschluss!.Signatur, gelesen.TseAbschluss!.Signatur);
    }

    [Fact]
    public async Task Journal_verkettet_und_erkennt_Aenderung()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350), 1, null, "1");
        await k.Bar(null);
        Assert.True(Journal.Pruefen(kasse.Journal.Lesen()).InOrdnung);

        using (var cmd = kasse.Datenbank.Verbindung.CreateCommand())
        {
            // Writing straight to the journal table bypasses the chain, so Pruefen must no longer
            // report it as in order.
            cmd.CommandText = "UPDATE journal SET nutzdaten = '{}' WHERE nr = 2";
            cmd.ExecuteNonQuery();
        }
        Assert.False(Journal.Pruefen(kasse.Journal.Lesen()).InOrdnung);
    }

    [Fact]
    public async Task ZAbschluss_summiert_je_Steuersatz_und_Zahlart()
    {
        using var kasse = new Testkasse();
        var brot = kasse.Artikel("1", "Brot", 214, Steuerkategorie.Ermaessigt);
        var bier = kasse.Artikel("2", "Bier", 119);
        var k = kasse.Kasse();
        await k.Buchen(brot, 1, null, "1");
        await k.Buchen(bier, 1, null, "1");
        // The first receipt is bread 214 at 7 % (200 net, 14 tax) plus beer 119 at 19 % (100 net,
        // 19 tax), paid 333 in cash. The second receipt is two beers for 238, paid by card.
        await k.Bar(null);
        await k.Buchen(bier, 2, null, "1");
        await k.Karte(Zahlart.ECKarte);

        var z = await kasse.Abschluss.ZAbschluss(333, "1");

        Assert.Equal(2, z.AnzahlBelege);
        Assert.Equal(571, z.UmsatzBruttoCent);
        var u19 = Assert.Single(z.JeSteuersatz, s => s.SatzBasispunkte == 1900);
        // The 19 % group collects the beers from both receipts: 119 + 238 = 357 gross, 57 tax and
        // 300 net. Total turnover is 333 + 238 = 571.
        Assert.Equal((357L, 57L, 300L), (u19.BruttoCent, u19.SteuerCent, u19.NettoCent));
        var u7 = Assert.Single(z.JeSteuersatz, s => s.SatzBasispunkte == 700);
        Assert.Equal((214L, 14L, 200L), (u7.BruttoCent, u7.SteuerCent, u7.NettoCent));
        Assert.Equal(333, z.JeZahlart[Zahlart.Bar]);
        Assert.Equal(238, z.JeZahlart[Zahlart.ECKarte]);
    }

    [Fact]
    public async Task Sichern_schreibt_pruefbare_Kopie_und_behaelt_die_neuesten()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350), 1, null, "1");
        await k.Bar(null);
        var ordner = Path.Combine(kasse.Ordner, "Sicherung");
        var start = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        string letzte = "";
        // Four backups are written one minute apart with a limit of 2. Only the two newest files
        // remain, and the newest sorts last by file name.
        for (var i = 0; i < 4; i++) letzte = kasse.Datenbank.Sichern(ordner, 2, start.AddMinutes(i));

        var inhalt = Wiederherstellung.Pruefen(letzte);
        Assert.Equal(1, inhalt.Bons);
        Assert.Equal(kasse.Seriennummer, inhalt.Kasse);
        var dateien = Directory.GetFiles(ordner).Order().ToList();
        Assert.Equal(2, dateien.Count);
        Assert.Equal(letzte, dateien[^1]);
    }
}
