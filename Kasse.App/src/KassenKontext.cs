using System.IO;
using System.Linq;
using Kasse.Core;
using Kasse.Core.Abschluss;
using Kasse.Core.Bestellannahme;
using Kasse.Core.Beleg;
using Kasse.Core.Daten;
using Kasse.Core.Fiskal;
using Kasse.Core.Journal;
using Kasse.Core.Lizenz;
using Kasse.Core.Sicherung;
using Kasse.Core.Steuer;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Der Kassenkontext der laufenden Anwendung: die Datenbank, der simulierte TSE, das Journal und die Dienste.
/// Die Oberfläche fragt mit <see cref="Darf"/>, bevor sie einen Vorgang durchführt.
/// </summary>
public sealed class KassenKontext : IDisposable
{
    /// <summary>
    /// Name of the database file in the data folder; the backup restore and the rename of the older
    /// file name both rely on it.
    /// </summary>
    public const string DatenbankDatei = "kassova.db";

    /// <summary>
    /// Created on first access, so the whole startup below, including migration and restore, runs
    /// at that moment.
    /// </summary>
    public static KassenKontext Aktuell { get; } = new();

    /// <summary>
    /// Die Seriennummer dieser Kasse.
    /// </summary>
    public static string KasseSeriennummer => Aktuell.Seriennummer;

    public string Seriennummer { get; }
    public SqliteDatenbank Datenbank { get; }
    public TseSimulator Tse { get; }
    public SqliteJournalSpeicher JournalSpeicher { get; }
    public Journal Journal { get; }
    public VorgangService Vorgaenge { get; }
    public KassenabschlussService Abschluss { get; }
    public StammdatenService Stamm { get; }
    public Bestelleingang Bestellungen { get; }
    public Unternehmer Unternehmer => Stamm.BelegEinstellungen().Firma;
    public Bediener? Angemeldet { get; set; }

    // Die Kassenanzeige spiegelt den Zustand mit: wer eine Aktion
    // ausführt, der sagt es der Anzeige.
    public event Action? StatusGeaendert;
    public void StatusMelden() => StatusGeaendert?.Invoke();

    public Steuertabelle Steuern { get; } = Steuertabelle.StandardDeutschland();

    /// <summary>
    /// A Windows time zone ID; on a system without it, FindSystemTimeZoneById throws and the
    /// context cannot be created.
    /// </summary>
    public TimeZoneInfo Zeitzone { get; } = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");

    private KassenKontext()
    {
        var datenordner = Datenordner;
        Directory.CreateDirectory(datenordner);
        // The order matters: copy the old folder first, then rename the old database file, then
        // apply a restore, and only then open the database.
        AltenDatenordnerUebernehmen(datenordner);
        DatenbankUmbenennen(datenordner);
        ZurueckgespieltAlteDaten = Wiederherstellung.Anwenden(
            datenordner, DatenbankDatei, DateTimeOffset.Now);
        Datenbank = new SqliteDatenbank(Path.Combine(datenordner, DatenbankDatei));
        var speicher = new SqliteStammdatenSpeicher(Datenbank);
        // The serial number comes from master data, so it must exist before the journal and
        // transactions that are tagged with it.
        Seriennummer = Kassenkennung.LadenOderErzeugen(speicher);
        var uhr = new Systemzeit();
        Tse = new TseSimulator(uhr);
        JournalSpeicher = new SqliteJournalSpeicher(Datenbank);
        Journal = new Journal(JournalSpeicher, uhr, Seriennummer);
        var vorgangSpeicher = new SqliteVorgangSpeicher(Datenbank);
        Vorgaenge = new VorgangService(Seriennummer, Tse, Journal, vorgangSpeicher, Steuern, uhr);
        Abschluss = new KassenabschlussService(
            Seriennummer, vorgangSpeicher, new SqliteAbschlussSpeicher(Datenbank), Vorgaenge, Journal, uhr);
        Stamm = new StammdatenService(speicher, Journal);
        Bestellungen = new Bestelleingang(speicher, Vorgaenge, Journal, uhr);
        // The restore happened before the journal existed, so it is recorded only now.
        if (ZurueckgespieltAlteDaten is not null)
            Journal.Schreiben("DatensicherungZurueckgespielt",
                new { DieDatei = ZurueckgespieltAlteDaten });

        Lizenz = new Lizenzverwaltung(
            datenordner,
            oeffentlicherSchluesselPem: LizenzKonfiguration.OeffentlicherSchluessel,
            geraeteId: LizenzKonfiguration.GeraeteId(),
            klient: LizenzKonfiguration.Klient,
            fruehesteBuchung: Journal.Lesen().FirstOrDefault()?.ZeitUtc);
    }

    /// <summary>Was beim Start aus einer Sicherung zurückgespielt
    /// wurde — null, wenn nichts zurückgespielt wurde. Wird ins Journal
    /// geschrieben, sobald das Journal bereit ist.</summary>
    public string ZurueckgespieltAlteDaten { get; }

    /// <summary>
    /// Die Lizenzverwaltung dieser Kasse.
    /// </summary>
    public Lizenzverwaltung Lizenz { get; }

    /// <summary>Der Datenordner; KASSOVA_DATENORDNER kann ihn vorgeben.</summary>
    public static string Datenordner =>
        Environment.GetEnvironmentVariable("KASSOVA_DATENORDNER") is { Length: > 0 } ordner
            ? ordner
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kassova");

    /// <summary>
    /// Hat eine frühere Installation noch Daten in ihrem alten Ordner,
    /// nimmt der erste Start sie einmalig mit.
    /// </summary>
    private static void AltenDatenordnerUebernehmen(string neu)
    {
        var alt = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "BestellDirektKasse");
        if (!Directory.Exists(alt)) return;
        // If either database name already exists in the new folder, nothing is copied, so a later
        // start never copies the old folder again.
        if (File.Exists(Path.Combine(neu, "kasse-entwicklung.db"))
            || File.Exists(Path.Combine(neu, DatenbankDatei))) return;
        foreach (var datei in Directory.EnumerateFiles(alt, "*", SearchOption.AllDirectories))
        {
            var ziel = Path.Combine(neu, Path.GetRelativePath(alt, datei));
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            // Files already present are kept and never overwritten.
            if (!File.Exists(ziel)) File.Copy(datei, ziel);
        }
    }

    /// <summary>
    /// Liegt die Datenbank noch unter dem alten Namen „kasse-entwicklung.db",
    /// wird sie samt Log-Dateien umbenannt.
    /// </summary>
    private static void DatenbankUmbenennen(string ordner)
    {
        var alt = Path.Combine(ordner, "kasse-entwicklung.db");
        var neu = Path.Combine(ordner, DatenbankDatei);
        // Skipped when the new file already exists, so an existing database is never replaced.
        if (!File.Exists(alt) || File.Exists(neu)) return;
        // The WAL and shared-memory files are moved along with the database; left under the old
        // name, SQLite would not see them for the renamed file.
        foreach (var zusatz in new[] { "-wal", "-shm" })
            if (File.Exists(alt + zusatz)) File.Move(alt + zusatz, neu + zusatz);
        File.Move(alt, neu);
    }

    /// <summary>
    /// Sichert den Bestand in den eingestellten Ordner. Der Pfad steht in den
    /// Kasseneinstellungen; wer ihn nicht setzt, bekommt den Ordner im Datenordner.
    /// </summary>
    public string Sichern()
    {
        var kasse = Stamm.KassenEinstellungen();
        // An empty or whitespace setting falls back to a Sicherung folder inside the data folder;
        // SicherungNurLokal uses the same rule.
        var ordner = string.IsNullOrWhiteSpace(kasse.SicherungOrdner)
            ? Path.Combine(Datenordner, "Sicherung")
            : kasse.SicherungOrdner;
        var datei = Datenbank.Sichern(ordner, kasse.SicherungBehalten, DateTimeOffset.Now);
        Journal.Schreiben("Datensicherung", new { DieDatei = datei }, Angemeldet?.Anzeige);
        return datei;
    }

    /// <summary>
    /// Ob die eingetragene Sicherung auf demselben Laufwerk liegt wie der
    /// Bestand. Verglichen wird nur die Wurzel der Pfade.
    /// </summary>
    public bool SicherungNurLokal
    {
        get
        {
            var kasse = Stamm.KassenEinstellungen();
            var ziel = string.IsNullOrWhiteSpace(kasse.SicherungOrdner)
                ? Path.Combine(Datenordner, "Sicherung") : kasse.SicherungOrdner;
            try
            {
                // Only the roots are compared, for example C:\ with C:\, so a different folder on
                // the same drive still counts as local.
                return string.Equals(Path.GetPathRoot(Path.GetFullPath(ziel)),
                                     Path.GetPathRoot(Datenordner),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Darf der angemeldete Bediener das? Ohne Anmeldung nicht.</summary>
    public bool Darf(Recht recht) => Angemeldet?.Darf(recht) ?? false;

    public void Dispose()
    {
        // The TSE is released before the database.
        Tse.Dispose();
        Datenbank.Dispose();
    }
}
