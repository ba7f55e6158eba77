namespace Kasse.Core.Stammdaten;

/// <summary>
/// Eine Definition für den Artikelimport: welche Spalte welches Feld ist.
/// </summary>
public sealed record ImportDefinition(
    string Name,
    IReadOnlyDictionary<ImportFeld, int> Spalten,
    bool KopfzeileUeberspringen = true,
    char? Trennzeichen = null);

/// <summary>Eine abgewiesene Zeile: Nummer und Grund.</summary>
public sealed record ImportFehler(int Zeile, string Meldung);

/// <summary>Was ein Import eingelesen und geschrieben hat, dazu die Zeilen, die nicht durchkamen.</summary>
public sealed record ImportErgebnis(int Neu, int Aktualisiert, IReadOnlyList<ImportFehler> Fehler);
