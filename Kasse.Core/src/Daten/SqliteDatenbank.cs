using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Daten;

/// <summary>
/// Die SQLite-Datenbank der Kasse: eine offene Verbindung (WAL), das Schema beim Öffnen,
/// Transaktionen und die Sicherung.
/// </summary>
public sealed class SqliteDatenbank : IDisposable
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS journal(nr INTEGER PRIMARY KEY, kasse TEXT, zeit_utc TEXT, bediener TEXT, ereignis TEXT, nutzdaten TEXT, hash_vorgaenger TEXT, hash TEXT);
        CREATE TABLE IF NOT EXISTS stammdaten(typ TEXT, schluessel TEXT, daten TEXT, PRIMARY KEY(typ, schluessel));
        CREATE TABLE IF NOT EXISTS vorgang(id TEXT PRIMARY KEY, status TEXT, bon_nr INTEGER UNIQUE, abgeschlossen_utc TEXT, daten TEXT);
        CREATE TABLE IF NOT EXISTS kassenabschluss(z_nr INTEGER PRIMARY KEY, bis_utc TEXT, daten TEXT);
        """;

    private readonly object _sperre = new();
    private int _tiefe;

    public SqliteConnection Verbindung { get; }

    public SqliteDatenbank(string pfad)
    {
        Verbindung = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = pfad, Pooling = false }.ToString());
        Verbindung.Open();
        Ausfuehren("PRAGMA journal_mode=WAL;" + Schema);
    }

    /// <summary>Führt die Aktion in einer Transaktion aus; verschachtelte Aufrufe laufen in der äußeren mit.</summary>
    public void Atomar(Action aktion)
    {
        lock (_sperre)
        {
            if (_tiefe > 0) { _tiefe++; try { aktion(); } finally { _tiefe--; } return; }
            Ausfuehren("BEGIN IMMEDIATE");
            _tiefe = 1;
            try
            {
                aktion();
                Ausfuehren("COMMIT");
            }
            catch
            {
                Ausfuehren("ROLLBACK");
                throw;
            }
            finally { _tiefe = 0; }
        }
    }

    /// <summary>Sichert die Datenbank in den Ordner, behält die neuesten <paramref name="behalten"/>
    /// Sicherungen und liefert den Pfad der neuen.</summary>
    public string Sichern(string ordner, int behalten, DateTimeOffset jetzt)
    {
        Directory.CreateDirectory(ordner);
        var datei = Path.Combine(ordner, "sicherung-" + jetzt.LocalDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".db");
        lock (_sperre)
        {
            using var ziel = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = datei, Pooling = false }.ToString());
            ziel.Open();
            Verbindung.BackupDatabase(ziel);
            // Die Sicherung ist eine einzelne Datei ohne -wal/-shm, damit sie sich kopieren lässt.
            using var cmd = ziel.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=DELETE";
            cmd.ExecuteNonQuery();
        }
        foreach (var alt in Directory.GetFiles(ordner, "sicherung-*.db").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Math.Max(1, behalten)))
            File.Delete(alt);
        return datei;
    }

    private void Ausfuehren(string sql)
    {
        using var cmd = Verbindung.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => Verbindung.Dispose();
}
