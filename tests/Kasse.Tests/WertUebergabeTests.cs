/*
 * These tests check that a value written through one part of the register code comes back
 * unchanged through another. They cover a restore marked for the next start, USB copies pruned to
 * the newest, journal events turned into logs, sales grouped by product group, customer orders
 * with deposits, and a rejected license activation. Most tests create a Testkasse in a using
 * declaration, so it is disposed when the test ends. The license test makes and deletes its own
 * temporary folder instead.
 */
using System.Net;
using System.Text;
using Kasse.Core.Abschluss;
using Kasse.Core.Journal;
using Kasse.Core.Lizenz;
using Kasse.Core.Sicherung;
using Kasse.Core.Stammdaten;

namespace Kasse.Tests;

/// <summary>Werte, die unter einem Namen geschrieben und unter demselben gelesen werden müssen.</summary>
public class WertUebergabeTests
{
    [Fact]
    public void Vorgemerkte_Wiederherstellung_wird_beim_Start_eingespielt()
    {
        using var kasse = new Testkasse();
        // The backup comes from the test register's own database, so after the restore the live
        // file must report this register's serial number.
        var sicherung = kasse.Datenbank.Sichern(Path.Combine(kasse.Ordner, "s"), 3, DateTimeOffset.Now);
        var ordner = Path.Combine(kasse.Ordner, "daten");
        Directory.CreateDirectory(ordner);
        // The placeholder content "alt" lets the test recognise the replaced file later in the
        // rescue folder that Anwenden returns.
        File.WriteAllText(Path.Combine(ordner, "kasse.db"), "alt");

        Wiederherstellung.Vormerken(ordner, "kasse.db", sicherung);
        // The assertions expect three things: a non-null rescue folder holding the old file, the
        // restored database in place, and the mark cleared.
        var rettung = Wiederherstellung.Anwenden(ordner, "kasse.db", DateTimeOffset.Now);

        Assert.NotNull(rettung);
        Assert.Equal("alt", File.ReadAllText(Path.Combine(rettung!, "kasse.db")));
        Assert.Equal(kasse.Seriennummer, Wiederherstellung.Pruefen(Path.Combine(ordner, "kasse.db")).Kasse);
        Assert.False(Wiederherstellung.Vorgemerkt(ordner, "kasse.db"));
    }

    [Fact]
    public void Usb_Sicherung_behaelt_genau_die_neuesten()
    {
        using var kasse = new Testkasse();
        var stick = Path.Combine(kasse.Ordner, "stick");
        Directory.CreateDirectory(stick);
        var start = DateTimeOffset.Now;
        // Four files are written one minute apart, and each copy keeps 2, so only minutes 2 and 3
        // should remain. Comparing against a name-sorted list assumes Dateiname sorts in time
        // order.
        for (var i = 0; i < 4; i++)
        {
            var ksv = Path.Combine(kasse.Ordner, SicherungsRegeln.Dateiname("K1", start.AddMinutes(i)));
            File.WriteAllText(ksv, "inhalt " + i);
            UsbSicherung.Kopieren(stick, ksv, 2);
        }
        var uebrig = Directory.GetFiles(stick).Select(Path.GetFileName).Order().ToList();
        Assert.Equal([SicherungsRegeln.Dateiname("K1", start.AddMinutes(2)), SicherungsRegeln.Dateiname("K1", start.AddMinutes(3))], uebrig);
    }

    [Fact]
    public async Task Protokolle_zeigen_Sofortstorno_und_Schubladengrund()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        var p = await k.Buchen(kasse.Artikel("1", "Brot", 350), 1, null, "1");
        await k.Buchen(kasse.Artikel("2", "Bier", 420), 1, null, "1");
        // The bread position is cancelled right after booking. The Stornos log must show this as
        // one Sofortstorno line with the name and 350 cents written as 3,50.
        await k.Stornieren(p.PosNr);
        kasse.Journal.Schreiben(Ereignisse.SchubladeGeoeffnet, new { Grund = "ohne Verkauf" });

        var stornos = Protokolle.Erstellen(kasse.Journal.Lesen(), ProtokollArt.Stornos);
        var zeile = Assert.Single(stornos, z => z.Text.StartsWith("Sofortstorno")).Text;
        Assert.Contains("Brot", zeile);
        Assert.Contains("3,50", zeile);
        Assert.Equal("Schublade geöffnet: ohne Verkauf",
            Assert.Single(Protokolle.Erstellen(kasse.Journal.Lesen(), ProtokollArt.Schublade)).Text);
    }

    [Fact]
    public async Task Warengruppenbericht_ordnet_Verkaeufe_ihren_Gruppen_zu()
    {
        using var kasse = new Testkasse();
        kasse.Gruppe(1, "Backwaren");
        kasse.Gruppe(2, "Getränke");
        var k = kasse.Kasse();
        // Two breads at 350 give 700 cents for Backwaren and one beer gives 420 for Getränke. The
        // finished sale from Bar is the only input to the report.
        await k.Buchen(kasse.Artikel("1", "Brot", 350, gruppe: 1), 2, null, "1");
        await k.Buchen(kasse.Artikel("2", "Bier", 420, gruppe: 2), 1, null, "1");
        var v = await k.Bar(null);

        var zeilen = Auswertungen.Erstellen([v], AuswertungArt.Warengruppen, TimeZoneInfo.Utc, kasse.Stamm);
        Assert.Equal([("Backwaren", 700L), ("Getränke", 420L)], zeilen.Select(z => (z.Text, z.UmsatzCent)));
    }

    [Fact]
    public async Task Kundenbestellung_Anzahlung_wird_angerechnet_und_Abholung_kassiert_den_Rest()
    {
        using var kasse = new Testkasse();
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Torte", 6500), 1, null, "1");
        var auftrag = await k.AlsAuftragAblegen("Meier", null, null);
        await k.AnzahlungBuchen(auftrag.Nr, 2000, "1");
        await k.Bar(null);

        Assert.Equal(2000, kasse.Stamm.Auftrag(auftrag.Nr)!.AnzahlungCent);
        // The test expects a further 5000 to be rejected, because together with the 2000 already
        // paid it would exceed the 6500 total.
        await Assert.ThrowsAsync<ArgumentException>(() => k.AnzahlungBuchen(auftrag.Nr, 5000, "1"));
        await k.Abbrechen("Test");
        // Taking over the order brings the cake back minus the deposit, 6500 − 2000 = 4500. After
        // it is paid, the order must be Abgeholt and no longer listed by Auftraege.
        await k.AuftragUebernehmen(auftrag.Nr, "1");
        Assert.Equal(4500, k.SummeCent);
        await k.Bar(null);
        Assert.Equal(AuftragStatus.Abgeholt, kasse.Stamm.Auftrag(auftrag.Nr)!.Status);
        Assert.Empty(kasse.Stamm.Auftraege());
    }

    [Fact]
    public void Protokolle_zeigen_Preis_Konfiguration_und_Bediener_Aenderungen()
    {
        using var kasse = new Testkasse();
        var brot = kasse.Artikel("1", "Brot", 350);
        // Only this save with 399 happens in the test itself. The group and operator lines must
        // therefore be written while the test register and its article are set up.
        kasse.Stamm.ArtikelSpeichern(brot with { VkBruttoCent = 399 }, kasse.Chef);

        string[] Zeilen(ProtokollArt art) => Protokolle.Erstellen(kasse.Journal.Lesen(), art).Select(z => z.Text).ToArray();
        Assert.Contains("Artikel 1 Brot: VK: 3,50 € → 3,99 €", Zeilen(ProtokollArt.Preisaenderungen));
        Assert.Contains("Warengruppe 1: angelegt", Zeilen(ProtokollArt.Konfiguration));
        Assert.Contains(Zeilen(ProtokollArt.Benutzer), z => z.StartsWith("Bediener 1 Chef: angelegt"));
    }

    [Fact]
    public async Task Abgelehnte_Aktivierung_erreicht_den_Aufrufer()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "lizenz-" + Guid.NewGuid().ToString("N"));
        // The stub handler answers inside the process, so no request reaches the loopback address.
        // Aktivieren is expected to return the Fehler text even though the status is 403.
        var http = new HttpClient(new Antwort("""{"Datei":null,"Fehler":"Schlüssel unbekannt"}""")) { BaseAddress = new Uri("https://127.0.0.1/") };
        var lizenz = new Lizenzverwaltung(ordner, null, "geraet", () => new LizenzKlient(http));
        Assert.Equal("Schlüssel unbekannt", await lizenz.Aktivieren("ABC", "Kasse 1"));
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// Every request, whatever it contains, gets the same 403 response with the given JSON as a
    /// UTF-8 body.
    /// </summary>
    private sealed class Antwort(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
