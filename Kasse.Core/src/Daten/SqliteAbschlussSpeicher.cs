/*
 * Persists Z reports in the kassenabschluss table as JSON, keyed by their Z number, and reads them
 * back in Z-number order; LetzterZ is simply the last entry of that full read, or null when the
 * table is empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Kasse.Core.Abschluss;
using Microsoft.Data.Sqlite;

namespace Kasse.Core.Daten;

public sealed class SqliteAbschlussSpeicher : IAbschlussSpeicher
{
    private readonly SqliteDatenbank _db;
    /// <summary>
    /// Enums are written as names, and reading uses the same options, so changing them can make
    /// rows already stored unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen =
        new() { Converters = { new JsonStringEnumConverter() } };
    public SqliteAbschlussSpeicher(SqliteDatenbank db) => _db = db;

    public Kassenbericht? LetzterZ() => Alle().LastOrDefault();

    public void Speichern(Kassenbericht z)
    {
        using var cmd = _db.Verbindung.CreateCommand();
        // This is a positional insert, so it relies on the table's column order being number, end
        // time, data.
        cmd.CommandText = "INSERT INTO kassenabschluss VALUES ($n,$b,$d)";
        // A report without ZNr throws here, before anything is written.
        cmd.Parameters.AddWithValue("$n", z.ZNr ?? throw new System.ArgumentException("Nur Z-Abschlüsse werden gespeichert."));
        cmd.Parameters.AddWithValue("$b", z.BisUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$d", JsonSerializer.Serialize(z, Optionen));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<Kassenbericht> Alle()
    {
        using var cmd = _db.Verbindung.CreateCommand();
        cmd.CommandText = "SELECT daten FROM kassenabschluss ORDER BY z_nr";
        using var r = cmd.ExecuteReader();
        var liste = new List<Kassenbericht>();
        while (r.Read()) liste.Add(JsonSerializer.Deserialize<Kassenbericht>(r.GetString(0), Optionen)!);
        return liste;
    }
}
