/*
 * Builds a complete till for tests in a temporary folder. Oeffnen creates the SQLite database and
 * wires the stored data, TSE simulator, journal, sales, closing, master data and order services in
 * dependency order, all sharing one clock and the till's serial number. Schliessen releases the
 * TSE and the database, so a test can call Oeffnen again on the same file and see persisted data.
 * Dispose also removes the folder. Helpers create product groups and products on demand, and
 * Kasse() hands out a cashier over the shared services.
 */
using Kasse.Core;
using Kasse.Core.Abschluss;
using Kasse.Core.Bestellannahme;
using Kasse.Core.Daten;
using Kasse.Core.Fiskal;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Tests;

/// <summary>Die Kasse, zusammengesetzt wie KassenKontext sie zusammensetzt, auf SQLite in einem Temp-Ordner.</summary>
public sealed class Testkasse : IDisposable
{
    public string Ordner { get; }
    public SqliteDatenbank Datenbank { get; private set; } = null!;
    public TseSimulator Tse { get; private set; } = null!;
    public Kasse.Core.Journal.Journal Journal { get; private set; } = null!;
    public SqliteJournalSpeicher JournalSpeicher { get; private set; } = null!;
    public VorgangService Vorgaenge { get; private set; } = null!;
    public KassenabschlussService Abschluss { get; private set; } = null!;
    public StammdatenService Stamm { get; private set; } = null!;
    public Bestelleingang Bestellungen { get; private set; } = null!;
    public Steuertabelle Steuern { get; } = Steuertabelle.StandardDeutschland();
    public string Seriennummer { get; private set; } = "";
    public Bediener Chef { get; private set; } = null!;
    public string DatenbankPfad => Path.Combine(Ordner, "kasse.db");

    public Testkasse(string? ordner = null)
    {
        Ordner = ordner ?? Path.Combine(Path.GetTempPath(), "kasse-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Ordner);
        Oeffnen();
    }

    /// <summary>Öffnet die Datenbank (erneut) und baut die Dienste wie KassenKontext.</summary>
    public void Oeffnen()
    {
        Datenbank = new SqliteDatenbank(DatenbankPfad);
        var speicher = new SqliteStammdatenSpeicher(Datenbank);
        // The serial number is loaded from stored data when present, so reopening keeps the same
        // till identity.
        Seriennummer = Kassenkennung.LadenOderErzeugen(speicher);
        var uhr = new Systemzeit();
        Tse = new TseSimulator(uhr);
        JournalSpeicher = new SqliteJournalSpeicher(Datenbank);
        Journal = new Kasse.Core.Journal.Journal(JournalSpeicher, uhr, Seriennummer);
        var vorgangSpeicher = new SqliteVorgangSpeicher(Datenbank);
        Vorgaenge = new VorgangService(Seriennummer, Tse, Journal, vorgangSpeicher, Steuern, uhr);
        Abschluss = new KassenabschlussService(Seriennummer, vorgangSpeicher, new SqliteAbschlussSpeicher(Datenbank), Vorgaenge, Journal, uhr);
        Stamm = new StammdatenService(speicher, Journal);
        Bestellungen = new Bestelleingang(speicher, Vorgaenge, Journal, uhr);
        // After a reopen the first stored operator is reused; only an empty database gets a newly
        // created Chef.
        Chef = Stamm.Bediener().FirstOrDefault() ?? Stamm.ErstenChefAnlegen("Chef", "1234");
    }

    public void Schliessen()
    {
        Tse.Dispose();
        Datenbank.Dispose();
    }

    /// <summary>
    /// Each call starts a new cashier with its own state over the current services, so a test that
    /// reopens the database must call it again.
    /// </summary>
    public Kassiervorgang Kasse() => new(Vorgaenge, Stamm);

    /// <summary>Legt eine Warengruppe (samt Hauptgruppe 1) an.</summary>
    public Warengruppe Gruppe(int nr, string text, Func<Warengruppe, Warengruppe>? anpassen = null)
    {
        // Main group 1 is saved on every call, so any group created here can refer to it.
        Stamm.HauptwarengruppeSpeichern(new Hauptwarengruppe(1, "Alles"), Chef);
        var g = new Warengruppe { Nr = nr, Bezeichnung = text, HauptwarengruppeNr = 1 };
        g = anpassen?.Invoke(g) ?? g;
        Stamm.WarengruppeSpeichern(g, Chef);
        return g;
    }

    public ArtikelStamm Artikel(string nummer, string text, long preisCent, Steuerkategorie kat = Steuerkategorie.Allgemein, int gruppe = 1)
    {
        // The group is created only when missing, so products sharing a group save it once.
        if (Stamm.Warengruppen().All(g => g.Nr != gruppe)) Gruppe(gruppe, "Gruppe " + gruppe);
        var a = new ArtikelStamm { Nummer = nummer, Bezeichnung = text, VkBruttoCent = preisCent, Steuerkategorie = kat, WarengruppeNr = gruppe };
        Stamm.ArtikelSpeichern(a, Chef);
        return a;
    }

    public void Dispose()
    {
        Schliessen();
        // A folder that cannot be deleted is left behind instead of failing the test.
        try { Directory.Delete(Ordner, true); } catch (IOException) { }
    }
}
