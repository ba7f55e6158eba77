namespace Kasse.Core.Stammdaten;

/// <summary>
/// Art des Befehls einer Taste im Tastenfeld.
/// </summary>
public enum BefehlArt
{
    /// <summary>
    /// Unbekannt is last at 7, so values beyond it should not appear in stored keys.
    /// </summary>
    Artikel = 0,
    Makro = 1,
    Seite = 2,
    EbeneVor = 3,
    EbeneZurueck = 4,
    Suche = 5,
    Funktion = 6,
    Unbekannt = 7,
}
