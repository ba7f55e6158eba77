/*
 * Checks the cash book. Money movements booked through VorgangService and a cash sale together
 * make up the expected cash balance in the X report. The reporting data list missing fields and
 * registrations that have not yet been reported.
 */
using Kasse.Core;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class KassenbuchTests
{
    [Fact]
    public async Task Geldbewegungen_und_Barverkauf_ergeben_den_Barsollbestand_im_X_Bericht()
    {
        using var kasse = new Testkasse();
        var bediener = kasse.Chef.Anzeige;
        // Vorzeichen wie im Geldbewegungsdialog: Abgänge negativ.
        await kasse.Vorgaenge.Geldbewegung(GvTyp.Anfangsbestand, 10000, "Wechselgeld-Einlage", bediener);
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350, Steuerkategorie.Ermaessigt), 1, null, "1");
        var verkauf = await k.Bar(500);
        await kasse.Vorgaenge.Geldbewegung(GvTyp.Einzahlung, 2000, "Einzahlung", bediener);
        await kasse.Vorgaenge.Geldbewegung(GvTyp.Geldtransit, -5000, "Entnahme zur Bank", bediener);
        var auszahlung = await kasse.Vorgaenge.Geldbewegung(GvTyp.Auszahlung, -1200, "Auszahlung", bediener);

        var x = kasse.Abschluss.XBericht();
        Assert.Equal(150, verkauf.RueckgeldCent);
        Assert.Equal(0, Assert.Single(auszahlung.Positionen).SatzBasispunkte);
        // Expected cash is 10000 start + 350 sale (500 in, 150 out) + 2000 − 5000 − 1200 = 6150.
        // Only the sale counts as turnover, while all five entries count as receipts.
        Assert.Equal(10000 + 350 + 2000 - 5000 - 1200, x.BarSollCent);
        Assert.Equal(350, x.UmsatzBruttoCent);
        Assert.Equal(5, x.AnzahlBelege);
        Assert.Equal(-5000, x.JeGvTyp[GvTyp.Geldtransit]);

        // A zero amount is rejected, and the unchanged 6150 afterwards shows that the failed call
        // booked nothing.
        var fehler = await Assert.ThrowsAsync<ArgumentException>(
            () => kasse.Vorgaenge.Geldbewegung(GvTyp.Einzahlung, 0, "Einzahlung", bediener));
        Assert.Contains("nicht 0", fehler.Message);
        Assert.Equal(6150, kasse.Abschluss.XBericht().BarSollCent);
    }

    [Fact]
    public void Meldedaten_melden_Kasse_und_TSE_als_offen_bis_sie_gemeldet_sind()
    {
        using var kasse = new Testkasse();
        var leer = kasse.Stamm.Meldedaten();
        Assert.Empty(leer.Offen());
        // An empty record has nothing open yet but lists four missing items in this order.
        Assert.Equal(["Steuernummer", "Anschrift der Betriebsstätte", "mindestens eine Kasse", "mindestens eine TSE"], leer.Fehlend());

        var angeschafft = new DateOnly(2026, 3, 2);
        kasse.Stamm.MeldedatenSpeichern(leer with
        {
            Steuernummer = "21/815/08150", BetriebsstaetteName = "Bäckerei", BetriebsstaetteStrasse = "Hauptstr. 1", BetriebsstaettePlzOrt = "12345 Musterstadt",
            Kassen = [new MeldeKasse { Seriennummer = kasse.Seriennummer, SoftwareVersion = SoftwareInfo.Version, Angeschafft = angeschafft }],
            Tses = [new MeldeTse { Seriennummer = kasse.Tse.Seriennummer, BsiZertifizierungsId = "BSI-K-TR-0000-2026", InBetrieb = angeschafft }],
        }, kasse.Chef);

        var eingetragen = kasse.Stamm.Meldedaten();
        Assert.Empty(eingetragen.Fehlend());
        var offen = eingetragen.Offen();
        Assert.Equal(2, offen.Count);
        // Each registered till and TSE stays open with a due date one month after its acquisition
        // or start date, the till first.
        Assert.Equal(($"Kasse {kasse.Seriennummer}: Anschaffung 02.03.2026", new DateOnly(2026, 4, 2)), offen[0]);
        Assert.Equal(($"TSE {kasse.Tse.Seriennummer}: Inbetriebnahme 02.03.2026", new DateOnly(2026, 4, 2)), offen[1]);

        // Recording a report on that same date clears every open item.
        kasse.Stamm.MeldedatenSpeichern(eingetragen with { ZuletztGemeldet = angeschafft }, kasse.Chef);
        Assert.Empty(kasse.Stamm.Meldedaten().Offen());
    }
}
