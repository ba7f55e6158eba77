/*
 * Covers operator handling and restart behaviour. It checks how the first chef is created on an
 * empty database and how PIN failures lock login and show up in the user protocol. It also checks
 * that saving an operator requires a PIN for a newcomer and the right to maintain master data,
 * that the key layout survives a reopen, and how Wiederanlauf treats an open bon versus a parked
 * one. Schliessen followed by Oeffnen makes later reads come from the database on disk again.
 */
using Kasse.Core.Journal;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

public class BedienerTests
{
    [Fact]
    public void Erster_Start_legt_Chef_mit_allen_Rechten_an_und_verweigert_kurze_PIN_und_zweiten_Chef()
    {
        using var kasse = new Testkasse();
        // Removing all operator rows directly in the table reproduces the empty state that
        // ErstenChefAnlegen expects. A Testkasse otherwise already has a chef who logs in with
        // 1234.
        using (var cmd = kasse.Datenbank.Verbindung.CreateCommand())
        {
            // Wie beim allerersten Start: noch kein Bediener in der Datenbank.
            cmd.CommandText = "DELETE FROM stammdaten WHERE typ = $typ";
            cmd.Parameters.AddWithValue("$typ", "bediener");
            cmd.ExecuteNonQuery();
        }

        // A two-digit PIN is refused before anything is stored, so the operator list stays empty.
        var kurz = Assert.Throws<ArgumentException>(() => kasse.Stamm.ErstenChefAnlegen("Anna", "12"));
        Assert.Contains("4 bis 8 Ziffern", kurz.Message);
        Assert.Empty(kasse.Stamm.Bediener());

        kasse.Stamm.ErstenChefAnlegen("Anna", "4711");
        var chef = kasse.Stamm.Bediener(1)!;
        // The first chef gets number 1, exactly the Chef rights, and with them the
        // Betriebspruefung right.
        Assert.Equal(("Anna", Recht.Chef, true), (chef.Name, chef.Rechte, chef.Darf(Recht.Betriebspruefung)));
        Assert.Equal(1, kasse.Stamm.Anmelden("4711")?.Nr);

        // Once any operator exists, a second call is refused and the count stays at one.
        var zweiter = Assert.Throws<InvalidOperationException>(() => kasse.Stamm.ErstenChefAnlegen("Bert", "5678"));
        Assert.Contains("bereits Bediener", zweiter.Message);
        Assert.Single(kasse.Stamm.Bediener());
    }

    [Fact]
    public void Anmeldung_sperrt_nach_Fehlversuchen_und_Benutzerprotokoll_zeigt_Sperrzeit()
    {
        using var kasse = new Testkasse();
        // The lock is set to three failures and five minutes. Trace: two wrong PINs return null;
        // the third throws and its message names the five minutes.
        kasse.Stamm.KassenEinstellungenSpeichern(kasse.Stamm.KassenEinstellungen() with
            { PinSperreNachFehlversuchen = 3, PinSperreMinuten = 5 }, kasse.Chef);

        Assert.Equal(1, kasse.Stamm.Anmelden("1234")?.Nr);
        Assert.Null(kasse.Stamm.Anmelden("9999"));
        Assert.Null(kasse.Stamm.Anmelden("9999"));
        // The time is taken before the locking attempt, so the stored end must lie between this
        // moment plus five minutes and now plus five minutes. One second of slack is allowed on
        // each side.
        var vorher = DateTimeOffset.UtcNow;
        var sperre = Assert.Throws<UnauthorizedAccessException>(() => kasse.Stamm.Anmelden("9999"));
        Assert.Contains("5 Min", sperre.Message);
        // Während der Sperre hilft auch die richtige PIN nicht.
        Assert.Throws<UnauthorizedAccessException>(() => kasse.Stamm.Anmelden("1234"));

        var zeilen = Protokolle.Erstellen(kasse.Journal.Lesen(), ProtokollArt.Benutzer);
        // All three failures are logged, including the one that triggered the lock. Exactly one
        // lock entry is expected, and its text ends in a parseable timestamp.
        Assert.Equal(3, zeilen.Count(z => z.Text == "Anmeldung fehlgeschlagen"));
        var gesperrt = Assert.Single(zeilen, z => z.Text.StartsWith("Anmeldung gesperrt bis "));
        var bis = DateTimeOffset.Parse(gesperrt.Text["Anmeldung gesperrt bis ".Length..]);
        Assert.InRange(bis, vorher.AddMinutes(5).AddSeconds(-1), DateTimeOffset.UtcNow.AddMinutes(5).AddSeconds(1));
    }

    [Fact]
    public void Neuer_Kassierer_braucht_PIN_meldet_sich_an_und_darf_keine_Stammdaten_pflegen()
    {
        using var kasse = new Testkasse();
        var neu = new Bediener { Nr = 2, Name = "Meyer", Vorname = "Jana", Rechte = Recht.Kassierer };

        // For a new operator a null PIN is refused and no record is written. For an existing
        // operator, as further down, a null PIN is accepted.
        var ohnePin = Assert.Throws<ArgumentException>(() => kasse.Stamm.BedienerSpeichern(neu, null, kasse.Chef));
        Assert.Equal("Bitte eine PIN vergeben.", ohnePin.Message);
        Assert.Null(kasse.Stamm.Bediener(2));

        kasse.Stamm.BedienerSpeichern(neu, "5678", kasse.Chef);
        var meyer = kasse.Stamm.Anmelden("5678");
        // The display name is built as number, dash, first name and surname.
        Assert.Equal((2, "2 - Jana Meyer", Recht.Kassierer), (meyer?.Nr, meyer?.Anzeige, meyer?.Rechte));
        kasse.Stamm.KellnerschluesselSetzen(2, "K-0815", kasse.Chef);
        kasse.Stamm.BedienerSpeichern(kasse.Stamm.Bediener(2)! with { Vorname = "Jana M." }, null, kasse.Chef);
        // After the key is set and the operator is saved again, no journal payload may contain the
        // stored key hash.
        Assert.DoesNotContain(kasse.Journal.Lesen(), j => j.NutzdatenJson.Contains(kasse.Stamm.Bediener(2)!.SchluesselHash));

        // The acting operator here is the Kassierer just logged in. Without the master-data right
        // the save throws and operator 3 is not created.
        var verboten = Assert.Throws<UnauthorizedAccessException>(() =>
            kasse.Stamm.BedienerSpeichern(new Bediener { Nr = 3, Name = "Schulz" }, "2468", meyer!));
        Assert.Contains("Stammdaten", verboten.Message);
        Assert.Null(kasse.Stamm.Bediener(3));
    }

    [Fact]
    public void Tastenfeld_wird_gespeichert_und_nach_Neustart_gelesen()
    {
        using var kasse = new Testkasse();
        kasse.Artikel("1", "Brot", 350);
        var feld = kasse.Stamm.Tastenfeld();
        // With 6 columns and 4 rows the test expects 22 keys per page after reading back. Key
        // position 21 on page 2 is therefore the highest position, counting from 0.
        feld.Parameter = feld.Parameter with { Spalten = 6, Zeilen = 4 };
        feld.Setzen(new Taste(1, 0, "1", null, "Brot", "#FFCC00"));
        feld.Setzen(new Taste(2, 21, null, "BONPARKEN", "Parken"));
        feld.GruppeSetzen(new TastenGruppe(0, "Backwaren", "#EEDDAA", 1, 1));
        kasse.Stamm.TastenfeldSpeichern(feld, kasse.Chef);

        // Reopening discards in-memory state, so the following asserts prove that keys, command
        // and group were persisted.
        kasse.Schliessen();
        kasse.Oeffnen();
        var gelesen = kasse.Stamm.Tastenfeld();
        Assert.Equal((6, 4, 22), (gelesen.Parameter.Spalten, gelesen.Parameter.Zeilen, gelesen.TastenJeSeite));
        Assert.Equal(new Taste(1, 0, "1", null, "Brot", "#FFCC00"), gelesen.Hole(1, 0));
        Assert.Equal("BONPARKEN", gelesen.Hole(2, 21)?.Kommando);
        Assert.Equal(new TastenGruppe(0, "Backwaren", "#EEDDAA", 1, 1), Assert.Single(gelesen.Gruppen));
    }

    [Fact]
    public async Task Wiederanlauf_bricht_offenen_Bon_signiert_ab_und_geparkter_bleibt_abrufbar()
    {
        using var kasse = new Testkasse();
        var brot = kasse.Artikel("1", "Brot", 350);
        var bier = kasse.Artikel("2", "Bier", 420);
        var k = kasse.Kasse();
        await k.Buchen(brot, 2, null, "1");
        // Parking takes the bon with 2 × Brot (700) aside. The next booking opens a new bon that
        // is still open when the register is closed.
        var geparkt = k.Parken();
        await k.Buchen(bier, 1, null, "1");
        var offen = k.Aktuell!;

        kasse.Schliessen();
        kasse.Oeffnen();
        // Only the open bon is counted. It must be aborted with type AVBelegabbruch, a bon number
        // and a TSE completion. The parked bon remains retrievable with its 700 and can be paid
        // with 1000.
        Assert.Equal(1, await kasse.Vorgaenge.Wiederanlauf());

        var abbruch = kasse.Vorgaenge.Laden(offen.Id)!;
        Assert.Equal((VorgangStatus.Abgebrochen, Belegtyp.AVBelegabbruch), (abbruch.Status, abbruch.Belegtyp));
        Assert.NotNull(abbruch.BonNr);
        Assert.NotNull(abbruch.TseAbschluss);
        var neu = kasse.Kasse();
        Assert.Equal(geparkt.Id, Assert.Single(neu.Geparkte()).Id);
        var zurueck = neu.Zurueckholen(geparkt.Id);
        Assert.Equal((VorgangStatus.Offen, 700L), (zurueck.Status, zurueck.SummeCent));
        Assert.Equal(VorgangStatus.Abgeschlossen, (await neu.Bar(1000)).Status);
    }
}
