namespace Kasse.Core.Stammdaten;

/// <summary>
/// Hintergrundspeicher für alle Stammdaten-Entitäten (Artikel, Benutzer, AWG, Bonpositionen,
/// Gutscheine, Zahlungsarten, LEInstellungen, Fremdwährungen, Tastenfeld, Tischplan, Bonkopf).
/// Jeder Datensatz ist ein Excel-Datentyp, zum Beispiel (typ, schluessel, json):
/// ("Artikel", "9001_+", { ... }), ("Benutzer", "9001", { ... }),
/// ("LEInstellungen", "LEInstellungen", { ... }), ("Zahlungsart", "Bar", { ... }).
/// </summary>
public interface IStammdatenSpeicher
{
    /// <summary>
    /// Liefert das JSON des Datensatzes mit dem gegebenen Typ (Datentypname, z.B. "Artikel",
    /// "Benutzer", "LEInstellungen") und Schlüssel (Artikelnummer / Benutzer-ID / Instanzname),
    /// oder null, wenn es ihn nicht gibt.
    /// </summary>
    string? Laden(string typ, string schluessel);

    /// <summary>Alle Datensätze des Typs, in Schlüsselreihenfolge.</summary>
    IReadOnlyList<string> AlleLaden(string typ);

    /// <summary>
    /// Legt den Datensatz an oder ersetzt ihn vollständig; schreibt sofort vollständig auf den
    /// Datenträger.
    /// </summary>
    void Speichern(string typ, string schluessel, string json);
}
