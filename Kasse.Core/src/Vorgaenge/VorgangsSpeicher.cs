using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Vorgaenge;

/// <summary>Ablageort offener und beendeter Vorgänge.</summary>
public interface IVorgangSpeicher
{
    /// <summary>Legt einen Vorgang ab oder aktualisiert ihn (gleiche Id).</summary>
    void Speichern(Vorgang vorgang);

    /// <summary>Liefert den Vorgang zur Id oder null.</summary>
    Vorgang? Laden(Guid id);

    /// <summary>Alle offenen Vorgänge.</summary>
    IReadOnlyList<Vorgang> Offene();

    /// <summary>Alle abgeschlossenen Vorgänge mit Bon-Nr &gt; bonNr, aufsteigend nach Bon-Nr.</summary>
    IReadOnlyList<Vorgang> AbgeschlosseneNachBonNr(long bonNr);

    /// <summary>Höchste vergebene Bon-Nr; 0, falls noch keine.</summary>
    long LetzteBonNr();

    /// <summary>Bons, die den angegebenen als Ursprung referenzieren (sortiert nach Bon-Nr).</summary>
    IReadOnlyList<Vorgang> Referenzierend(Guid ursprungId);

    /// <summary>Beendete Vorgänge mit AbgeschlossenUtc im Bereich [vonUtc, bisUtc) (sortiert nach Bon-Nr).</summary>
    IReadOnlyList<Vorgang> BeendeteZwischen(DateTimeOffset vonUtc, DateTimeOffset bisUtc);

    /// <summary>Bons, deren Positionen eine Herkunft mit "&lt;bonNr&gt;/" haben (sortiert nach Bon-Nr).</summary>
    IReadOnlyList<Vorgang> MitRueckgabeZuBon(long bonNr);

    /// <summary>Führt aktion als zusammenhängenden Block aus; die Standardimplementierung ruft sie direkt auf.</summary>
    public void Atomar(Action aktion) => aktion();
}

/// <summary>Flüchtiger Speicher für Tests und Platzhalterbetrieb.</summary>
public sealed class VorgangSpeicherImSpeicher : IVorgangSpeicher
{
    /// <summary>
    /// Transactions are kept as JSON rather than as objects, so every load returns a fresh copy and
    /// changes by the caller take effect only after Speichern.
    /// </summary>
    private readonly Dictionary<Guid, string> _daten = [];
    private readonly object _sperre = new();

    /// <inheritdoc />
    public void Speichern(Vorgang vorgang)
    {
        lock (_sperre) _daten[vorgang.Id] = VorgangJson.Serialisieren(vorgang);
    }

    /// <inheritdoc />
    public Vorgang? Laden(Guid id)
    {
        lock (_sperre) return _daten.TryGetValue(id, out string? json) ? VorgangJson.Deserialisieren(json) : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<Vorgang> Offene()
    {
        lock (_sperre) return Alle().Where(v => v.Status == VorgangStatus.Offen).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<Vorgang> AbgeschlosseneNachBonNr(long bonNr)
    {
        // Open transactions are excluded explicitly; their null BonNr would also fail the
        // comparison.
        lock (_sperre)
            return Alle().Where(v => v.Status != VorgangStatus.Offen && v.BonNr > bonNr)
                .OrderBy(v => v.BonNr).ToList();
    }

    /// <inheritdoc />
    public long LetzteBonNr()
    {
        // Open transactions have a null BonNr and are ignored by Max; with no numbered transaction
        // at all Max yields null and the result becomes 0.
        lock (_sperre) return Alle().Max(v => v.BonNr) ?? 0;
    }

    /// <inheritdoc />
    public IReadOnlyList<Vorgang> Referenzierend(Guid ursprungId)
    {
        lock (_sperre)
            return Alle().Where(v => v.Status != VorgangStatus.Offen && v.ReferenzVorgangId == ursprungId)
                .OrderBy(v => v.BonNr).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<Vorgang> BeendeteZwischen(DateTimeOffset vonUtc, DateTimeOffset bisUtc)
    {
        // The range is half-open: with vonUtc 00:00 and bisUtc 00:00 of the next day, a
        // transaction closed exactly at the next midnight belongs to the next day.
        lock (_sperre) return Alle().Where(v => v.Status != VorgangStatus.Offen && v.AbgeschlossenUtc is { } s && s >= vonUtc && s < bisUtc)
            .OrderBy(v => v.BonNr).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<Vorgang> MitRueckgabeZuBon(long bonNr)
    {
        // The trailing slash keeps receipt 12 from matching an origin such as "123/…"; invariant
        // culture keeps the digits independent of the locale.
        string praefix = bonNr.ToString(CultureInfo.InvariantCulture) + "/";
        lock (_sperre) return Alle().Where(v => v.Status != VorgangStatus.Offen &&
                v.Positionen.Any(p => p.Herkunft?.StartsWith(praefix, StringComparison.Ordinal) == true))
            .OrderBy(v => v.BonNr).ToList();
    }

    /// <summary>
    /// Deserialises lazily over the dictionary, so callers must enumerate it while holding _sperre.
    /// </summary>
    private IEnumerable<Vorgang> Alle() => _daten.Values.Select(VorgangJson.Deserialisieren);
}

/// <summary>Gemeinsame JSON-Konvertierung für Vorgänge.</summary>
internal static class VorgangJson
{
    /// <summary>
    /// Enums are written as names; only properties are serialised, which is why members with
    /// internal setters carry JsonInclude.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        Converters = { new JsonStringEnumConverter() },
        IncludeFields = false
    };

    public static string Serialisieren(Vorgang v) => JsonSerializer.Serialize(v, Optionen);

    public static Vorgang Deserialisieren(string json) => JsonSerializer.Deserialize<Vorgang>(json, Optionen)!;
}
