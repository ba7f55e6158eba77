/*
 * Gives each article-import field an explicit integer, from 0 for Artikelnummer to 20 for
 * Bilddatei, with no gaps or repeats, which makes 21 fields.
 */
namespace Kasse.Core.Stammdaten;

/// <summary>
/// Felder im Artikel-Import.
/// </summary>
public enum ImportFeld
{
    Artikelnummer = 0,
    Artikelnummer2 = 1,
    Bezeichnung = 2,
    Bezeichnung2 = 3,
    Warengruppe = 4,
    MwSt = 5,
    EkNetto = 6,
    VkBrutto = 7,
    Einheit = 8,
    Basismenge = 9,
    EinheitBasismenge = 10,
    Pfandbetrag = 11,
    Ean1 = 12,
    Ean2 = 13,
    Ean3 = 14,
    Rabattfaehig = 15,
    PreiseingabeAnKasse = 16,
    Mindestalter = 17,
    LieferantNr = 18,
    LieferantenArtikelNr = 19,
    Bilddatei = 20,
}
