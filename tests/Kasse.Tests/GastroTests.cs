/*
 * Covers table service in Kassiervorgang: guests on an open table, paying one guest's lines
 * separately, moving lines to another table, switching a line to take-away tax, and validating
 * room table ranges. Each sale test opens table 5 with zuordnungPruefen off and alleTische on, and
 * books lines under the currently chosen guest number. It then checks both the cashier state and
 * the open tables kept by VorgangService, so a change in how split bills or moved lines are stored
 * shows up on either side.
 */
using Kasse.Core.Gastro;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class GastroTests
{
    [Fact]
    public async Task Gast_zahlt_allein_und_der_Rest_bleibt_auf_dem_Tisch()
    {
        using var kasse = new Testkasse();
        var bier = kasse.Artikel("1", "Bier", 420);
        var schnitzel = kasse.Artikel("2", "Schnitzel", 1190);
        var k = kasse.Kasse();
        // Guest 1 gets one beer and guest 2 gets schnitzel and beer, so the table holds 420 + 1190
        // + 420 = 2030.
        k.TischOeffnen(5, "Chef", zuordnungPruefen: false, alleTische: true);
        k.GastWaehlen(1);
        await k.Buchen(bier, 1, null, "Chef");
        k.GastWaehlen(2);
        await k.Buchen(schnitzel, 1, null, "Chef");
        await k.Buchen(bier, 1, null, "Chef");
        var tisch = k.Aktuell!;

        k.GastWaehlen(1);
        // Split billing for guest 1 opens a second open sale, also numbered 5, that holds only
        // that guest's 420. OffenerTisch(5) still returns the original table.
        await k.GastFilterAbrechnen();

        Assert.True(k.InEinzelabrechnung);
        Assert.Equal(420, k.OffenCent);
        Assert.Equal([5, 5], kasse.Vorgaenge.OffeneTische().Select(v => v.TischNr!.Value));
        Assert.Equal(tisch.Id, kasse.Vorgaenge.OffenerTisch(5)!.Id);
        // Paying 500 for 420 gives 80 change. Afterwards the cashier returns to the table, which
        // keeps 1190 + 420 = 1610, all of it for guest 2, and is the single open table again.
        var bezahlt = await k.Bar(500);
        Assert.Equal((VorgangStatus.Abgeschlossen, 420L, 80L), (bezahlt.Status, bezahlt.SummeCent, bezahlt.RueckgeldCent));
        Assert.Equal(tisch.Id, k.Aktuell!.Id);
        Assert.Equal(1610, k.OffenCent);
        Assert.All(k.ZeilenDesGastes(0), p => Assert.Equal(2, p.Gast));
        Assert.Equal(tisch.Id, Assert.Single(kasse.Vorgaenge.OffeneTische()).Id);
    }

    [Fact]
    public async Task Zeile_wird_auf_anderen_Tisch_umgebucht()
    {
        using var kasse = new Testkasse();
        var bier = kasse.Artikel("1", "Bier", 420);
        var schnitzel = kasse.Artikel("2", "Schnitzel", 1190);
        var k = kasse.Kasse();
        k.TischOeffnen(5, "Chef", zuordnungPruefen: false, alleTische: true);
        k.GastWaehlen(3);
        await k.Buchen(bier, 1, null, "Chef");
        var zeile = await k.Buchen(schnitzel, 1, null, "Chef");

        // Moving lines to the table the sale already sits on is refused with a message containing
        // derselbe Tisch.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => k.UmbuchenAufTisch([zeile.PosNr], 5));
        Assert.Contains("derselbe Tisch", ex.Message);
        // Moving the line to table 7 leaves only the 420 beer on table 5. The schnitzel arrives on
        // table 7 with its price and guest 3 intact, and that table is parked while table 5 stays
        // current.
        await k.UmbuchenAufTisch([zeile.PosNr], 7);

        Assert.Equal(5, k.TischNr);
        Assert.Equal("Bier", Assert.Single(k.ZeilenDesGastes(0)).Text);
        Assert.Equal(420, k.OffenCent);
        var ziel = kasse.Vorgaenge.OffenerTisch(7)!;
        var umgebucht = Assert.Single(Kassiervorgang.SichtbarePositionen(ziel));
        Assert.Equal(("Schnitzel", 1190L, 3), (umgebucht.Text, umgebucht.BruttoCent, umgebucht.Gast));
        Assert.True(ziel.Geparkt);
    }

    [Fact]
    public async Task Speise_ausser_Haus_wechselt_auf_den_ermaessigten_Satz()
    {
        using var kasse = new Testkasse();
        kasse.Gruppe(1, "Speisen");
        // Pizza carries a separate take-away tax category; the cola created by the helper has
        // none.
        var pizza = new ArtikelStamm
        {
            Nummer = "10", Bezeichnung = "Pizza", VkBruttoCent = 1070, WarengruppeNr = 1,
            Steuerkategorie = Steuerkategorie.Allgemein, SteuerkategorieAusserHaus = Steuerkategorie.Ermaessigt,
        };
        kasse.Stamm.ArtikelSpeichern(pizza, kasse.Chef);
        var cola = kasse.Artikel("11", "Cola", 300);
        var k = kasse.Kasse();
        k.TischOeffnen(5, "Chef", zuordnungPruefen: false, alleTische: true);
        var zeile = await k.Buchen(pizza, 1, null, "Chef");
        var getraenk = await k.Buchen(cola, 1, null, "Chef");
        Assert.Equal(1900, zeile.SatzBasispunkte);

        // Take-away moves pizza from 1900 to 700 basis points with the gross 1070 unchanged, and
        // only one visible Pizza line remains. Cola keeps 1900 but is flagged, so the open total
        // stays 1070 + 300 = 1370.
        await k.ZeileAusserHaus(zeile.PosNr);
        await k.ZeileAusserHaus(getraenk.PosNr);

        var sichtbar = k.ZeilenDesGastes(0);
        var neu = Assert.Single(sichtbar, p => p.Text == "Pizza");
        Assert.Equal((700, Steuerkategorie.Ermaessigt, 1070L, true), (neu.SatzBasispunkte, neu.Steuerkategorie, neu.BruttoCent, neu.AusserHaus));
        var c = Assert.Single(sichtbar, p => p.Text == "Cola");
        Assert.Equal((1900, true), (c.SatzBasispunkte, c.AusserHaus));
        Assert.Equal(1370, k.OffenCent);
    }

    [Fact]
    public void Raeume_mit_ueberlappenden_Tischnummern_werden_abgelehnt()
    {
        using var kasse = new Testkasse();
        var ueberlappend = new GastroEinstellungen
        {
            Raeume = [new Raum { Name = "Gastraum", Tische = "1-10" }, new Raum { Name = "Terrasse", Tische = "8-12" }],
        };

        // Ranges are inclusive, so 1-10 and 8-12 share tables 8 to 10. The message names the first
        // shared number, 8, and the room Terrasse, and saving the same settings through the master
        // data service fails as well.
        var ex = Assert.Throws<ArgumentException>(ueberlappend.Pruefen);
        Assert.Contains("Tisch 8 kommt in mehreren Räumen vor", ex.Message);
        Assert.Contains("Terrasse", ex.Message);
        Assert.Throws<ArgumentException>(() => kasse.Stamm.GastroEinstellungenSpeichern(ueberlappend, kasse.Chef));

        var gueltig = ueberlappend with
        {
            Raeume = [new Raum { Name = "Gastraum", Tische = "1-10" }, new Raum { Name = "Terrasse", Tische = "11-15" }],
        };
        gueltig.Pruefen();
        kasse.Stamm.GastroEinstellungenSpeichern(gueltig, kasse.Chef);
        // Anzahl counts the tables in each range: 1-10 gives 10 and 11-15 gives 5.
        Assert.Equal([10, 5], kasse.Stamm.GastroEinstellungen().Raeume.Select(r => r.Anzahl));
    }
}
