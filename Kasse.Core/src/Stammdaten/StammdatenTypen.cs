/*
 * Describes a touch key field as records. Taste is one key on a page, TastenGruppe is a group key
 * bound to a page, and TastenfeldParameter sets grid size, fonts and page limits. Its Pruefen
 * throws an ArgumentException at the first value out of range.
 */
namespace Kasse.Core.Stammdaten;

public sealed record Taste(int Seite, int Index, string? ArtikelNr, string? Kommando,
                           string Beschriftung, string Hintergrund = "#E0E0E0",
                           string? Schrift = null, string? Bild = null)
{
    public const string BildAuto = "auto";

    /// <summary>
    /// An article number takes precedence over a command, and the result is empty when both are
    /// null.
    /// </summary>
    public string Inhalt => ArtikelNr ?? Kommando ?? "";
}

public sealed record TastenGruppe(int Position, string Bezeichnung, string Farbe, int Seite,
                                  int? WarengruppeNr = null, string? Schrift = null,
                                  string? Bild = null);

public sealed record TastenfeldParameter(int Spalten = 7, int Zeilen = 5, int Schriftgroesse = 14,
                                         int MaxSeiten = 99, int Startseite = 1,
                                         int GruppenSichtbar = 5,
                                         int GruppenSchriftgroesse = 16)
{
    public const int MaxGruppenTasten = 16;
    /// <summary>
    /// Serves as the upper bound for MaxSeiten in Pruefen.
    /// </summary>
    public const int HoechsteSeite = 999;

    public void Pruefen()
    {
        // Bounds are inclusive, so the default grid of 7 by 5 passes.
        if (Spalten is < 2 or > 12 || Zeilen is < 2 or > 10)
            throw new ArgumentException("Spalten 2 bis 12, Zeilen 2 bis 10.");
        if (Schriftgroesse is < 8 or > 40 || GruppenSchriftgroesse is < 8 or > 40)
            throw new ArgumentException("Schriftgröße: 8 bis 40 Punkt.");
        if (MaxSeiten is < 1 or > HoechsteSeite)
            throw new ArgumentException($"Höchstzahl Seiten: 1 bis {HoechsteSeite}.");
        // Page 0 is accepted. The check runs after MaxSeiten is validated, so with the default
        // MaxSeiten of 99 any Startseite from 0 to 99 passes.
        if (Startseite < 0 || Startseite > MaxSeiten)
            throw new ArgumentException("Die Startseite muss zwischen 0 und der Höchstzahl der Seiten liegen.");
        if (GruppenSichtbar is < 1 or > 8)
            throw new ArgumentException("Sichtbare Gruppentasten: 1 bis 8.");
    }
}
