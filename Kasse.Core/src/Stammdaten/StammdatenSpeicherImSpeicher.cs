/*
 * Keeps master data as JSON text in a dictionary keyed by type and key. Speichern overwrites
 * existing entries, Laden returns null when a key is absent, and AlleLaden returns one type's
 * entries in ordinal key order.
 */
namespace Kasse.Core.Stammdaten;

/// <summary>Puffer ohne Datei – für Prüfungen und Vorschauen.</summary>
public sealed class StammdatenSpeicherImSpeicher : IStammdatenSpeicher
{
    private readonly Dictionary<(string TYP, string Schluessel), string> _daten = new();

    public string? Laden(string typ, string schluessel) =>
        _daten.TryGetValue((typ, schluessel), out string? wert) ? wert : null;

    public IReadOnlyList<string> AlleLaden(string typ) =>
        _daten.Where(d => d.Key.TYP == typ).OrderBy(d => d.Key.Schluessel, StringComparer.Ordinal)
            .Select(d => d.Value).ToList();

    public void Speichern(string typ, string schluessel, string json) => _daten[(typ, schluessel)] = json;
}
