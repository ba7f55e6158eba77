namespace Kasse.Core.Stammdaten;

/// <summary>
/// Sortierung von Artikellisten (restaurant.xlsm, Spalte U von WkWarentabelle.txt:
/// 1=Artikelnummer, 2=Bezeichnung, 3=Preis).
/// </summary>
public enum Sortierung
{
    /// <summary>1</summary>
    Artikelnummer = 0,

    /// <summary>2</summary>
    Bezeichnung = 1,

    /// <summary>3</summary>
    Preis = 2,
}
