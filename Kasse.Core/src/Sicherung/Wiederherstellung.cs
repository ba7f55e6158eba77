using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Sicherung;

/// <summary>Was eine Sicherung enthält — das, worauf es beim Zurückspielen ankommt.</summary>
/// <param name="Kasse">Die Kasse, zu der die letzte Journaleintragung gehört (leer, wenn das Journal leer ist).</param>
/// <param name="JournalEintraege">Die Anzahl der Journaleinträge.</param>
/// <param name="LetzterEintrag">Der Zeitstempel der letzten Journaleintragung.</param>
/// <param name="Bons">Die Anzahl der Vorgänge mit Bonnummer.</param>
public sealed record SicherungsInhalt(
    string Kasse,
    long JournalEintraege,
    DateTimeOffset? LetzterEintrag,
    long Bons);

/// <summary>
/// Zurückspielen einer Datenbanksicherung: die Sicherung prüfen, für den nächsten Start
/// vormerken und vor dem Öffnen der Datenbank einspielen.
/// </summary>
public static class Wiederherstellung
{
    /// <summary>Die Endung der vorgemerkten Sicherung, die neben der Datenbank liegt, bis sie
    /// beim nächsten Start vor dem Öffnen der Datenbank eingespielt wird.</summary>
    public const string VormerkEndung = ".wiederherstellen";

    /// <summary>Prüft, ob die Datei eine unbeschädigte Datenbanksicherung der Kasse ist
    /// (mit den Tabellen journal und vorgang), und liefert, was sie enthält.</summary>
    public static SicherungsInhalt Pruefen(string dbDatei)
    {
        try
        {
            var builder = new SqliteConnectionStringBuilder();
            builder.DataSource = dbDatei;
            builder.Mode = SqliteOpenMode.ReadOnly;
            // With pooling off, no handle stays open on the backup after the check, so it can be
            // copied or moved right away.
            builder.Pooling = false;
            using var pruef = new SqliteConnection(builder.ToString());
            pruef.Open();
            using (var it = pruef.CreateCommand())
            {
                it.CommandText = "PRAGMA integrity_check";
                // integrity_check returns "ok" as a single row only when the database is intact;
                // anything else, including error lists, counts as damaged.
                if (it.ExecuteScalar() as string != "ok")
                    throw new SicherungFehler(
                        "Die Sicherung ist beschädigt und kann nicht zurückgespielt werden.");
            }
            using (var cmd = pruef.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('journal','vorgang')";
                // Both tables must exist; a SQLite file from elsewhere fails here rather than with
                // a later SQL error.
                if ((long)cmd.ExecuteScalar()! != 2)
                    throw new SicherungFehler(
                        "Diese Datei ist keine Dalvorio-Datensicherung.");
            }
            string kasse = "";
            long eintraege = 0;
            DateTimeOffset? letzter = null;
            using (var cmd = pruef.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT COUNT(*), (SELECT kasse FROM journal ORDER BY nr DESC LIMIT 1), "
                    + "(SELECT zeit_utc FROM journal ORDER BY nr DESC LIMIT 1) FROM journal";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    eintraege = r.GetInt64(0);
                    kasse = r.IsDBNull(1) ? "" : r.GetString(1);
                    if (!r.IsDBNull(2)
                        && DateTimeOffset.TryParse(r.GetString(2),
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                            out var z))
                        letzter = z;
                }
            }
            long bons;
            using (var cmd = pruef.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM vorgang WHERE bon_nr IS NOT NULL";
                bons = (long)cmd.ExecuteScalar()!;
            }
            return new SicherungsInhalt(kasse, eintraege, letzter, bons);
        }
        catch (SqliteException)
        {
            throw new SicherungFehler(
                "Diese Datei ist keine Dalvorio-Datensicherung oder sie ist beschädigt.");
        }
        finally
        {
            // Runs on every exit path, including errors, so no pooled connection keeps a lock on
            // the file.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>
    /// Prüft eine Sicherung und legt sie als <c>&lt;datei&gt;.wiederherstellen</c> neben die
    /// Datenbank, damit sie beim nächsten Start eingespielt wird (siehe <see cref="Anwenden"/>).
    /// </summary>
    public static void Vormerken(string datenordner, string datenbankDatei, string dbSicherung)
    {
        // The check comes before any copy, so a damaged file is never queued.
        Pruefen(dbSicherung);
        string vorgemerkt = Path.Combine(datenordner, datenbankDatei + VormerkEndung);
        // Copying to .tmp and then renaming means a crash mid-copy never leaves a partial file
        // under the name Anwenden looks for.
        File.Copy(dbSicherung, vorgemerkt + ".tmp", overwrite: true);
        File.Move(vorgemerkt + ".tmp", vorgemerkt, overwrite: true);
    }

    /// <summary>Ist eine Vormerkung da? Sie liegt nur, bis sie beim nächsten Start eingespielt ist.</summary>
    public static bool Vorgemerkt(string datenordner, string datenbankDatei)
        => File.Exists(Path.Combine(datenordner, datenbankDatei + VormerkEndung));

    /// <summary>
    /// Spielt eine vorgemerkte Sicherung ein — vor dem Öffnen der Datenbank.
    /// Die bisherige Datenbank samt <c>-wal</c>- und <c>-shm</c>-Datei kommt in einen Ordner
    /// <c>vor-wiederherstellung-&lt;Zeit&gt;</c>, danach wird die Vormerkung zur Datenbank.
    /// Liefert diesen Ordner, oder null, wenn nichts vorgemerkt war.
    /// </summary>
    public static string? Anwenden(string datenordner, string datenbankDatei, DateTimeOffset jetzt)
    {
        string vorgemerkt = Path.Combine(datenordner, datenbankDatei + VormerkEndung);
        if (!File.Exists(vorgemerkt)) return null;
        string db = Path.Combine(datenordner, datenbankDatei);
        string rettung = Path.Combine(datenordner,
            "vor-wiederherstellung-" + jetzt.LocalDateTime.ToString("yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture));
        // The timestamped folder keeps earlier rescues; two restores in the same second would
        // collide on file names.
        Directory.CreateDirectory(rettung);
        // The WAL and SHM files must move together with the database. A leftover -wal would
        // otherwise be replayed into the restored database when it opens.
        foreach (string rest in new[] { "", "-wal", "-shm" })
        {
            if (File.Exists(db + rest))
                File.Move(db + rest, Path.Combine(rettung, datenbankDatei + rest));
        }
        // The queued file is consumed by this move, so the restore runs only once.
        File.Move(vorgemerkt, db);
        return rettung;
    }
}
