/*
 * Exercises the electronic receipt path. EBonRegeln builds receipt data from a finished sale and
 * checks access keys. EBonVersand posts that data through an injected HttpMessageHandler and keeps
 * a receipt that could not be delivered in a queue folder until Nachreichen sends it. The nested
 * Server handler answers every request with a supplied function and records what was sent, so a
 * test can switch reachability on and off and inspect the address, the authorization header and
 * the body.
 */
using System.Net;
using Kasse.Core.Beleg;
using Kasse.Core.EBon;
using Kasse.Core.Stammdaten;

namespace Kasse.Tests;

public class EBonTests
{
    /// <summary>
    /// EB- followed by 26 capital letters and nine digits, which makes 35 characters after the
    /// prefix; the theory below uses it as the valid baseline.
    /// </summary>
    private const string Schluessel = "EB-ABCDEFGHIJKLMNOPQRSTUVWXYZ012345678";

    /// <summary>Spielt den Server: jede Anfrage geht an <c>antwort</c>.</summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> antwort) : HttpMessageHandler
    {
        public List<(string Adresse, string? Schluessel, string Inhalt)> Anfragen { get; } = [];
        /// <summary>
        /// Each request is logged before the answer function runs, so an attempt whose answer
        /// throws still appears in Anfragen.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Anfragen.Add((r.RequestUri!.ToString(), r.Headers.Authorization?.ToString(),
                r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct)));
            return antwort(r);
        }
    }

    /// <summary>
    /// Settings with the shared valid key; only the server address differs between tests.
    /// </summary>
    private static EBonEinstellungen Einstellungen(string server) => new() { Aktiv = true, Server = server, Zugangsschluessel = Schluessel };

    [Fact]
    public async Task Erstellen_nimmt_Nummer_Summe_und_Zeilen_des_Bons_ohne_Kundenzeile()
    {
        using var kasse = new Testkasse();
        kasse.Stamm.KundeSpeichern(new Kunde { Nummer = "10001", Name = "Meier" }, kasse.Chef);
        var k = kasse.Kasse();
        await k.Buchen(kasse.Artikel("1", "Brot", 350), 2, null, "1");
        await k.KundeSetzen("10001", "1");
        var v = await k.Bar(null);
        var e = kasse.Stamm.BelegEinstellungen();
        Assert.Contains(Belegdruck.Zeilen(v, e.Firma, TimeZoneInfo.Utc, true, e), z => z.Text == "Kunde: 10001");

        // The printed receipt above shows the customer line. The eBon data must leave it out while
        // keeping the receipt number, the total 2 × 350 = 700 and the firm name.
        var d = EBonRegeln.Erstellen(v, e, TimeZoneInfo.Utc);

        Assert.Equal((v.BonNr, 700L, e.Firma.Name), (d.BonNr, d.SummeCent, d.Firma));
        Assert.False(string.IsNullOrEmpty(d.Id));
        Assert.Contains(d.Zeilen, z => z.Text.StartsWith($"BELEG Nr. {v.BonNr}"));
        Assert.Contains(d.Zeilen, z => z.Text.Contains("Brot"));
        Assert.DoesNotContain(d.Zeilen, z => z.Text.Contains("Kunde") || z.Text.Contains("10001"));
    }

    [Fact]
    public async Task Ohne_Server_wartet_der_Bon_und_Nachreichen_liefert_ihn_nach()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "ebon-test-" + Guid.NewGuid().ToString("N"));
        var erreichbar = false;
        // While erreichbar is false every send throws HttpRequestException, which Senden must turn
        // into a queued receipt with a recorded error instead of a thrown exception.
        var server = new Server(_ => erreichbar ? new HttpResponseMessage(HttpStatusCode.Created) : throw new HttpRequestException("weg"));
        var versand = new EBonVersand(ordner, server);
        var e = Einstellungen("https://127.0.0.1:8443/");
        var d = new EBonDaten(1, "abc123", 7, DateTimeOffset.UtcNow, 700, "Laden", true, [new DruckZeile(DruckArt.Normal, "Brot")]);
        try
        {
            Assert.Equal(EBonErgebnis.Warteschlange, await versand.Senden(e, d));
            Assert.Equal(1, versand.Wartend);
            Assert.NotNull(versand.LetzterFehler);

            erreichbar = true;
            // Once the flag flips, the queued receipt is sent again. The last logged request must
            // go to the api/ebon path below the configured base, carry a Bearer header holding the
            // key, and have abc123 as its id in the JSON body.
            await versand.Nachreichen(e);

            Assert.Equal(0, versand.Wartend);
            Assert.Null(versand.LetzterFehler);
            var (adresse, schluessel, inhalt) = server.Anfragen[^1];
            Assert.Equal(("https://127.0.0.1:8443/api/ebon", "Bearer " + Schluessel), (adresse, schluessel));
            Assert.Contains("\"id\":\"abc123\"", inhalt);
        }
        finally { Directory.Delete(ordner, true); }
    }

    [Fact]
    public async Task Http_Adresse_wird_abgewiesen_bevor_etwas_gesendet_wird()
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var versand = new EBonVersand(Path.Combine(Path.GetTempPath(), "ebon-test-" + Guid.NewGuid().ToString("N")), server);
        // Plain http is refused: Senden answers Abgelehnt and Testen returns a non-null result.
        // The empty Anfragen list and zero Wartend show that neither call reached the handler or
        // queued anything.
        var e = Einstellungen("http://127.0.0.1:8443");
        var d = new EBonDaten(1, "abc", 1, DateTimeOffset.UtcNow, 100, "Laden", true, []);

        Assert.Equal(EBonErgebnis.Abgelehnt, await versand.Senden(e, d));
        Assert.NotNull(await versand.Testen(e));
        Assert.Empty(server.Anfragen);
        Assert.Equal(0, versand.Wartend);
    }

    /// <summary>
    /// Valid keys are EB- in capitals plus exactly 35 letters or digits, and lowercase body letters
    /// pass. A key of 34 or 36 characters, a lowercase prefix, a hyphen inside the body or an empty
    /// string fails.
    /// </summary>
    [Theory]
    [InlineData(Schluessel, true)]
    [InlineData("EB-abcdefghijklmnopqrstuvwxyz012345678", true)]
    [InlineData("EB-ABCDEFGHIJKLMNOPQRSTUVWXYZ01234567", false)]
    [InlineData("EB-ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", false)]
    [InlineData("eb-ABCDEFGHIJKLMNOPQRSTUVWXYZ012345678", false)]
    [InlineData("EB-ABCDEFGHIJKLMNOPQ-STUVWXYZ012345678", false)]
    [InlineData("", false)]
    public void Zugangsschluessel_braucht_EB_und_35_Buchstaben_oder_Ziffern(string schluessel, bool gueltig)
        => Assert.Equal(gueltig, EBonRegeln.SchluesselGueltig(schluessel));
}
