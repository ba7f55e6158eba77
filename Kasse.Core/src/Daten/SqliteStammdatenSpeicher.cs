/*
 * Stores master data as JSON strings addressed by type and key, one row per pair, with plain load,
 * list and upsert access.
 */
using Kasse.Core.Stammdaten;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Daten;

public sealed class SqliteStammdatenSpeicher : IStammdatenSpeicher
{
    private readonly SqliteDatenbank _db;
    public SqliteStammdatenSpeicher(SqliteDatenbank db) => _db = db;

    public string? Laden(string typ, string schluessel)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        cmd.CommandText = "SELECT daten FROM stammdaten WHERE typ=$t AND schluessel=$s";
        cmd.Parameters.AddWithValue("$t", typ);
        cmd.Parameters.AddWithValue("$s", schluessel);
        // If no row matches, the result is null rather than an exception.
        return cmd.ExecuteScalar() as string;
    }

    public IReadOnlyList<string> AlleLaden(string typ)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // Ordered by key, so callers get a stable sequence per type.
        cmd.CommandText = "SELECT daten FROM stammdaten WHERE typ=$t ORDER BY schluessel";
        cmd.Parameters.AddWithValue("$t", typ);
        using var r = cmd.ExecuteReader();
        var liste = new List<string>();
        while (r.Read()) liste.Add(r.GetString(0));
        return liste;
    }

    public void Speichern(string typ, string schluessel, string json)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // On an upsert, an existing type/key pair has its data replaced. The conflict target needs
        // a unique constraint on (typ, schluessel), and $d is bound once but used twice.
        cmd.CommandText = "INSERT INTO stammdaten VALUES ($t,$s,$d) ON CONFLICT(typ, schluessel) DO UPDATE SET daten=$d";
        cmd.Parameters.AddWithValue("$t", typ);
        cmd.Parameters.AddWithValue("$s", schluessel);
        cmd.Parameters.AddWithValue("$d", json);
        cmd.ExecuteNonQuery();
    }
}
