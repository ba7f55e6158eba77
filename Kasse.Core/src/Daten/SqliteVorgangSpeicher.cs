/*
 * Keeps each Vorgang as a serialized JSON document, with status, bon number and completion time
 * copied into columns for filtering. Every read returns only the daten column and deserializes it
 * through VorgangJson. The text searches use instr on the JSON as a prefilter before checking the
 * deserialized fields. Queries for finished transactions use status<>'Offen', so the status name
 * written by Speichern separates open from finished.
 */
using System.Globalization;
using Kasse.Core.Vorgaenge;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Daten;

/// <summary>Vorgang liegt als voller Objektzustand (Document-Store), Suche über
/// Status/BonNr-Spalten.</summary>
public sealed class SqliteVorgangSpeicher : IVorgangSpeicher
{
    private readonly SqliteDatenbank _db;
    public SqliteVorgangSpeicher(SqliteDatenbank db) => _db = db;

    public void Speichern(Vorgang v)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // Ein abgeschlossener/stornierter Vorgang wird NICHT überschrieben — der Upsert
        // greift nur für Offen-Zustände.
        cmd.CommandText = """
            INSERT INTO vorgang (id, status, bon_nr, abgeschlossen_utc, daten) VALUES ($id,$s,$b,$a,$d)
            ON CONFLICT(id) DO UPDATE SET status=$s, bon_nr=$b, abgeschlossen_utc=$a, daten=$d
            WHERE vorgang.status = 'Offen'
            """;
        cmd.Parameters.AddWithValue("$id", v.Id.ToString());
        // Status is stored as the enum member name, which the 'Offen' comparisons depend on.
        cmd.Parameters.AddWithValue("$s", v.Status.ToString());
        cmd.Parameters.AddWithValue("$b", (object?)v.BonNr ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$a", (object?)v.AbgeschlossenUtc?.UtcDateTime.ToString("O") ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$d", VorgangJson.Serialisieren(v));
        // If the stored row is no longer open, the statement changes nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    public Vorgang? Laden(Guid id) => Lesen("SELECT daten FROM vorgang WHERE id=$p", id.ToString()).FirstOrDefault();

    public IReadOnlyList<Vorgang> Offene() => Lesen("SELECT daten FROM vorgang WHERE status='Offen'", null);

    public IReadOnlyList<Vorgang> AbgeschlosseneNachBonNr(long bonNr) => Lesen(
        "SELECT daten FROM vorgang WHERE status<>'Offen' AND bon_nr > CAST($p AS INTEGER) ORDER BY bon_nr",
        bonNr.ToString(CultureInfo.InvariantCulture));

    public long LetzteBonNr()
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // Open transactions that already carry a BonNr count too, and an empty table yields 0.
        cmd.CommandText = "SELECT COALESCE(MAX(bon_nr),0) FROM vorgang";
        return (long)cmd.ExecuteScalar()!;
    }

    public void Atomar(Action aktion) => _db.Atomar(aktion);

    public IReadOnlyList<Vorgang> Referenzierend(Guid ursprungId)
    {
        // The prefilter finds a row only when the JSON contains this exact text, so it depends on
        // how VorgangJson writes the key and the Guid.
        var suchtext = $"\"ReferenzVorgangId\":\"{ursprungId}\"";
        return Lesen("SELECT daten FROM vorgang WHERE status<>'Offen' AND instr(daten, $p) > 0 ORDER BY bon_nr", suchtext)
            .Where(v => v.ReferenzVorgangId == ursprungId).ToList();   // Felder sind autoritativ
    }

    /// <summary>Abgeschlossene Vorgänge mit mindestens einer Position, deren Herkunft
    /// auf den angegebenen Bon verweist.</summary>
    public IReadOnlyList<Vorgang> MitRueckgabeZuBon(long bonNr)
    {
        // The trailing slash keeps bon 17 from matching bon 170: the search text is "17/", so a
        // Herkunft of "170/1" fails both the instr and the StartsWith check.
        var praefix = bonNr.ToString(CultureInfo.InvariantCulture) + "/";
        return Lesen("SELECT daten FROM vorgang WHERE status<>'Offen' AND instr(daten, $p) > 0 ORDER BY bon_nr",
                        "\"Herkunft\":\"" + praefix)
            .Where(v => v.Positionen.Any(p => p.Herkunft?.StartsWith(praefix, System.StringComparison.Ordinal) == true))
            .ToList();
    }

    public IReadOnlyList<Vorgang> BeendeteZwischen(DateTimeOffset vonUtc, DateTimeOffset bisUtc)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // This is the half-open range [von, bis). Comparing round-trip UTC strings works because
        // their fixed format sorts lexically in time order.
        cmd.CommandText = "SELECT daten FROM vorgang WHERE status<>'Offen' AND abgeschlossen_utc >= $v AND abgeschlossen_utc < $b ORDER BY bon_nr";
        cmd.Parameters.AddWithValue("$v", vonUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$b", bisUtc.UtcDateTime.ToString("O"));
        using var reader = cmd.ExecuteReader();
        var liste = new List<Vorgang>();
        while (reader.Read()) liste.Add(VorgangJson.Deserialisieren(reader.GetString(0)));
        return liste;
    }

    private List<Vorgang> Lesen(string sql, string? p)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        cmd.CommandText = sql;
        // $p is bound only when the query uses it, and a null value becomes SQL NULL.
        if (sql.Contains("$p")) cmd.Parameters.AddWithValue("$p", (object?)p ?? System.DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var liste = new List<Vorgang>();
        while (reader.Read()) liste.Add(VorgangJson.Deserialisieren(reader.GetString(0)));
        return liste;
    }
}
