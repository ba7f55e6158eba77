/*
 * Appends journal entries to the journal table and reads them back ordered by nr. The hash fields
 * are stored exactly as passed in, since this class computes no hash. Linking an entry to its
 * predecessor needs the previous hash, which Letzter supplies.
 */
using System.Globalization;
using Kasse.Core.Journal;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Daten;

/// <summary>Journal im Ereignislog mit Verkettung über den Hash des Vorgängers.</summary>
public sealed class SqliteJournalSpeicher : IJournalSpeicher
{
    private readonly SqliteDatenbank _db;
    public SqliteJournalSpeicher(SqliteDatenbank db) => _db = db;

    /// <summary>
    /// The entry with the highest nr is returned, or null on an empty journal.
    /// </summary>
    public JournalEintrag? Letzter() => Lesen("SELECT * FROM journal ORDER BY nr DESC LIMIT 1").FirstOrDefault();

    public void Anhaengen(JournalEintrag e)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // This is a positional insert, and Lesen reads the same eight columns by ordinal through
        // SELECT *, so the table's column order must match this list.
        cmd.CommandText = "INSERT INTO journal VALUES ($nr,$k,$z,$b,$e,$n,$hv,$h)";
        cmd.Parameters.AddWithValue("$nr", e.Nr);
        cmd.Parameters.AddWithValue("$k", e.KasseSeriennummer);
        cmd.Parameters.AddWithValue("$z", e.ZeitUtc.UtcDateTime.ToString("O"));
        // A missing operator is stored as NULL and read back as null through IsDBNull(3).
        cmd.Parameters.AddWithValue("$b", (object?)e.BedienerId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$e", e.Ereignis);
        cmd.Parameters.AddWithValue("$n", e.NutzdatenJson);
        cmd.Parameters.AddWithValue("$hv", e.HashVorgaenger);
        cmd.Parameters.AddWithValue("$h", e.Hash);
        cmd.ExecuteNonQuery();
    }

    public IEnumerable<JournalEintrag> AlleLesen() => Lesen("SELECT * FROM journal ORDER BY nr");

    private List<JournalEintrag> Lesen(string sql)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var liste = new List<JournalEintrag>();
        while (r.Read())
            liste.Add(new JournalEintrag(r.GetInt64(0), r.GetString(1),
                // gespeichert als RoundtripKind -> bleibt UTC (kein lokaler Zeitversatz)
                new DateTimeOffset(DateTime.SpecifyKind(DateTime.Parse(r.GetString(2), null, DateTimeStyles.RoundtripKind), DateTimeKind.Utc)),
                r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7)));
        return liste;
    }
}
