/*
 * Exercises the report builder for four report kinds. Each test books articles through a fresh
 * Testkasse and pays cash. It then builds the report from the bons finished in a two-hour window
 * around now and compares each row's key, amount, quantity or text in order.
 */
using Kasse.Core.Abschluss;
using Kasse.Core.Steuer;

namespace Kasse.Tests;

public class AuswertungTests
{
    /// <summary>
    /// The window runs from one hour before now to one hour after, so every bon the test has just
    /// finished lies inside it. The same bounds are passed both to select the bons and to build the
    /// report. UTC is used as the time zone, so the result does not depend on the machine's zone.
    /// </summary>
    private static IReadOnlyList<AuswertungsZeile> Erstellen(Testkasse kasse, AuswertungArt art)
    {
        var von = DateTimeOffset.UtcNow.AddHours(-1);
        var bis = DateTimeOffset.UtcNow.AddHours(1);
        return Auswertungen.Erstellen(Auswertungen.Bons(kasse.Vorgaenge.BeendeteZwischen(von, bis), von, bis), art, TimeZoneInfo.Utc, kasse.Stamm);
    }

    [Fact]
    public async Task Steuersaetze_je_Satz_mit_Steuer_und_Netto()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        // Worked numbers: Bier has no category and is expected under USt19, so 1190 gross gives
        // 1190 · 1900 / 11900 = 190 tax and 1000 net. Brot at the reduced rate gives 214 · 700 /
        // 10700 = 14 tax and 200 net.
        await k.Buchen(kasse.Artikel("1", "Bier", 1190), 1, null, "1");
        await k.Buchen(kasse.Artikel("2", "Brot", 214, Steuerkategorie.Ermaessigt), 1, null, "1");
        await k.Bar(null);

        var z = Erstellen(kasse, AuswertungArt.Steuersaetze);

        Assert.Equal(["USt19", "USt7"], z.Select(x => x.Schluessel));
        Assert.Equal([1190L, 214L], z.Select(x => x.UmsatzCent));
        Assert.Contains("Steuer 1,90 €  netto 10,00 €", z[0].Text);
        Assert.Contains("Steuer 0,14 €  netto 2,00 €", z[1].Text);
    }

    [Fact]
    public async Task Rabatte_je_Satz_ohne_stornierte()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        var p = await k.Buchen(kasse.Artikel("1", "Wein", 1000), 1, null, "1");
        // A 20 % discount on 1000 would be -200, but no such row is expected.
        k.RabattPosition(p.PosNr, 20, null);
        k.RabattPosition(p.PosNr, 10, null);   // storniert den ersten Rabatt
        await k.Buchen(kasse.Artikel("2", "Käse", 500), 1, null, "1");
        // A bon discount of 50 appears as its own row "Rabatt als Betrag" with -50, next to the
        // remaining position discount of 10 % × 1000 = -100.
        k.RabattBon(null, 50);
        await k.Bar(null);

        var z = Erstellen(kasse, AuswertungArt.Rabatte);

        Assert.Equal([("Rabatt 10 %", -100L), ("Rabatt als Betrag", -50L)],
            z.Select(x => (x.Text, x.UmsatzCent)));
    }

    [Fact]
    public async Task Stornos_Sofort_und_Nachstorno()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        var p = await k.Buchen(kasse.Artikel("1", "Brot", 350), 1, null, "1");
        await k.Buchen(kasse.Artikel("2", "Milch", 120), 1, null, "1");
        // The immediate storno of Brot gives -350. The later Nachstorno of the whole bon covers
        // only the Milch still on it, giving -120. Both are expected in that order.
        await k.Stornieren(p.PosNr);
        var bon = await k.Bar(null);
        await kasse.Vorgaenge.Nachstorno(bon.Id, "1");

        var z = Erstellen(kasse, AuswertungArt.Stornos);

        Assert.Equal([-350L, -120L], z.Select(x => x.UmsatzCent));
        Assert.Contains("Storno Brot", z[0].Text);
        Assert.Contains("Nachstorno", z[1].Text);
    }

    [Fact]
    public async Task Renner_nach_Menge_und_Penner_ohne_Verkauf()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Sekt", 900), 1, null, "1");
        await k.Buchen(kasse.Artikel("2", "Wasser", 100), 5, null, "1");
        // This article is created but never sold. It must still appear in the list, last and with
        // quantity 0, after Wasser (5) and Sekt (1).
        kasse.Artikel("3", "Ladenhüter", 999);
        await k.Bar(null);

        var z = Erstellen(kasse, AuswertungArt.Renner);

        Assert.Equal([("2", 5m), ("1", 1m), ("3", 0m)], z.Select(x => (x.Schluessel, x.Menge)));
    }
}
